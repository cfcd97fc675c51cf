using JetBrains.Collections.Viewable;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface;
using JetBrains.ReSharper.Features.WinForms.Designer.Protocol.Model;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.InTest
{
  /// <summary>The loader of the headless test mode: every flush regenerates the form's code, changed or not, so that
  /// each update a test requests holds it.</summary>
  public class TestJetDesignerLoader : JetDesignerLoader
  {
    public TestJetDesignerLoader(JetDesignSurface surface, ISignal<DesignerStructureUpdate> designerUpdate) : base(surface, designerUpdate)
    {
    }

    public override void Flush()
    {
      Modified = true;
      base.Flush();
    }
  }
}
