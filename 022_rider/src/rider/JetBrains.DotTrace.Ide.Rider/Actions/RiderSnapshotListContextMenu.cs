/*
 * Declares the snapshot list context menu group, id 80500: the open-from-list action first, then
 * the shared snapshot list menu.
 */
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.DotTrace.Ide.Core.Common.Actions.SnapshotList;

namespace JetBrains.DotTrace.Ide.Rider.Actions
{
  [ActionGroup(Id = 80500)]
  public class RiderSnapshotListContextMenu : IAction
  {
    public RiderSnapshotListContextMenu(RiderOpenSnapshotFromList _1, CommonSnapshotListContextMenu common)
    {
    }
  }
}
