// Stand-in for Rider's backend side of actions shown in Be controls (JetBrains.IDE.UI): the descriptions of actions that
// the frontend shows (a plug-in may override their text, shortcut or icon), the host of action groups, and the data
// context of an action that the frontend invokes on a control's selection.
using JetBrains.Application.Components;
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.ActionsRevised.Loader;
using JetBrains.ProjectModel;
using JetBrains.Rider.Model;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.UI.Icons;

namespace JetBrains.IDE.UI
{
  /// <summary>Describes actions as the frontend shows them.</summary>
  public class ActionModelTransformer
  {
    public ActionDescriptionModel Transform(IActionDefWithId action) => TransformAction(action);

    protected virtual ActionDescriptionModel TransformAction(IActionDefWithId action) =>
      new ActionDescriptionModel(action.ActionId, action.Text, action.DefaultShortcutText, null);
  }

  /// <summary>A transformer whose subclass overrides what it wants of some actions.</summary>
  public class ActionModelOverridingTransformer : ActionModelTransformer
  {
    private readonly IconHostBase myIconHost;

    public ActionModelOverridingTransformer(IconHostBase iconHost) { myIconHost = iconHost; }

    /// <summary>The action with the text, shortcut or icon given instead of its own (null keeps its own).</summary>
    protected ActionDescriptionModel Override(IActionDefWithId action, string text, string shortcut, IconId icon) =>
      new ActionDescriptionModel(action.ActionId, text ?? action.Text, shortcut ?? action.DefaultShortcutText, myIconHost.Transform(icon));
  }

  /// <summary>The host of the action groups shown in the frontend's toolbars.</summary>
  [JetBrains.Application.ShellComponent]
  public class ActionGroupHost
  {
  }

  /// <summary>Makes the data context of an action that the frontend invokes on a control: the solution's components and
  /// what the control's data rules make of its selection.</summary>
  [SolutionComponent]
  public class BeControlsDataRuleProvider
  {
    private readonly IComponentContainer myContainer;

    public BeControlsDataRuleProvider(IComponentContainer container) { myContainer = container; }

    public DataContext CreateDataContext(BeTreeGrid grid, params int[] rows) => grid.CreateDataContext((ComponentContainer) myContainer, rows);
  }
}
