using DPA.Plugin.Actions;
using JetBrains.Application.UI.ActionsRevised.Loader;
using JetBrains.DPA.Ide.Core.SolutionComponents;
using JetBrains.IDE.UI;
using JetBrains.IDE.UI.Extensions;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Host.Features;
using JetBrains.Rider.Model;

namespace JetBrains.DPA.Ide.Rider.SolutionComponents
{
  [SolutionComponent]
  public class RiderIdeCustomization : IdeCustomization
  {
    private readonly RiderActionModelTransformer myActionTransformer;

    public RiderIdeCustomization(IconHostBase iconHost, IActionDefs actionDefs)
    {
      // A single transformer is built here and returned by every GetActionTransformer call.
      myActionTransformer = new RiderActionModelTransformer(iconHost, actionDefs);
    }

    public override ActionModelTransformer GetActionTransformer()
    {
      return myActionTransformer;
    }

    /// <summary>
    /// In Rider the ETW install action is always offered.
    /// </summary>
    public override bool IsInstallETWActionAvailable()
    {
      return true;
    }

    private class RiderActionModelTransformer : ActionModelOverridingTransformer
    {
      private readonly IActionDefs myActionDefs;

      public RiderActionModelTransformer(IconHostBase iconHost, IActionDefs actionDefs)
        : base(iconHost)
      {
        myActionDefs = actionDefs;
      }

      protected override ActionDescriptionModel TransformAction(IActionDefWithId actionWithId)
      {
        var actionId = actionWithId.ActionId;
        // Only NavigateToMethodAction is overridden, with the F4 key. Every other action falls
        // through to the base transformation.
        if (actionId == myActionDefs.GetActionId<NavigateToMethodAction>())
        {
          return Override(actionWithId, null, "F4", null);
        }
        return base.TransformAction(actionWithId);
      }
    }
  }
}
