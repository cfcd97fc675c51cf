/*
 * An extension that looks up the registered action definition for an action class type and returns
 * its action id string.
 */
namespace JetBrains.DotTrace.Ide.Rider.Helpers.Actions
{
  using Application.UI.ActionsRevised.Loader;
  using Application.UI.ActionSystem.ActionsRevised.Menu;

  public static class ActionDefEx
  {
    public static string GetActionId<TActionNodeClass> (this IActionDefs @this)
      where TActionNodeClass : IAction =>
      @this.GetActionDef<TActionNodeClass>().ActionId;

  }
}
