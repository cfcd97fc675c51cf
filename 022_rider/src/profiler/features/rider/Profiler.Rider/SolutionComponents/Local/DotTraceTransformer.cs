/*
 * Rewrites the action descriptions passed to it so that dotTrace call-tree and icicle navigation
 * actions carry fixed key combinations. Each action id is compared against action ids looked up
 * through the stored IActionDefs.
 */
using JetBrains.Application.UI.ActionsRevised.Loader;
using JetBrains.DotTrace.Features.Actions.CallTree;
using JetBrains.Rider.Model;
using JetBrains.IDE.UI;
using JetBrains.DotTrace.Ide.Rider.Helpers.Actions;
using JetBrains.DotTrace.Features.Actions.Icicle;

namespace JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local
{
  public class DotTraceTransformer : ActionModelOverridingTransformer
  {
    private readonly IActionDefs myActionDefs;

    public DotTraceTransformer(IconHostBase iconHost, IActionDefs actionDefs) : base(iconHost)
    {
      myActionDefs = actionDefs;
    }

    protected override ActionDescriptionModel TransformAction(IActionDefWithId actionWithId)
    {
      var actionId = actionWithId.ActionId;
      // Both back actions share Ctrl+Alt+Left. Only the call-tree forward action gets
      // Ctrl+Alt+Right, so any other forward action falls through to the base call.
      if (actionId == myActionDefs.GetActionId<CallTreeNavigateBackAction>() ||
          actionId == myActionDefs.GetActionId<IcicleNavigateBackAction>())
        return Override(actionWithId, null, "Ctrl+Alt+Left");

      if (actionId == myActionDefs.GetActionId<CallTreeNavigateForwardAction>())
        return Override(actionWithId, null, "Ctrl+Alt+Right");

      if (actionId == myActionDefs.GetActionId<CallTreeDoubleClickAndEnterAction>())
        return Override(actionWithId, null, "F4");
      
      // Any action id not matched above is handled by the base transformer.
      return base.TransformAction(actionWithId);
    }
  }
}
