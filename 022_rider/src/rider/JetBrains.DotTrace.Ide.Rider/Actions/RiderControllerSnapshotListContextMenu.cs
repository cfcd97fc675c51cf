/*
 * Declares an action group whose empty body means that the three actions it receives matter only
 * as constructor parameters, in the listed order.
 */
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.DotTrace.Ide.Core.Common.Actions.SnapshotList;

namespace JetBrains.DotTrace.Ide.Rider.Actions
{
  [ActionGroup(Id = 80700)]
  public class RiderControllerSnapshotListContextMenu : IAction
  {
    public RiderControllerSnapshotListContextMenu(RiderOpenSnapshotFromList listOpen, OpenInViewer open,
      SaveTempSnapshotAction save)
    {
    }
  }
}
