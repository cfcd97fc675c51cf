/*
 * Publishes the external designer's state to a shared viewable property and keeps a separate
 * IsLoaded flag, which switches to true on the first Loaded state and is never set back to false
 * here.
 */
using JetBrains.Collections.Viewable;
using JetBrains.ReSharper.Features.WinForms.Designer.Protocol.Model;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services
{
  public class JetDesignerStateService
  {
    public IViewableProperty<bool> IsLoaded { get; } = new ViewableProperty<bool>(false);

    private readonly IViewableProperty<ExternalDesignerState> myDesignerState;

    public JetDesignerStateService(IViewableProperty<ExternalDesignerState> designerState)
    {
      myDesignerState = designerState;
    }

    public void StateChanged(ExternalDesignerState state)
    {
      myDesignerState.Value = state;
      if (state.Equals(ExternalDesignerState.Loaded))
        IsLoaded.Value = true;
    }
  }
}
