/*
 * Change service that always reports the designer state as changed, whatever events arrive and
 * even after ClearState.
 */
using System;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services
{
  public class TestDesignerChangeService : JetDesignerChangeService
  {
    public TestDesignerChangeService(IServiceProvider serviceProvider) : base(serviceProvider)
    {
    }

    public override bool DesignerStateChanged => true;
  }
}
