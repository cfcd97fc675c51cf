/*
 * Declares an action group made up of the open-from-list action followed by the shared disk
 * management menu.
 */
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.DotTrace.Ide.Core.Common.Actions.DiskManagement;

namespace JetBrains.DotTrace.Ide.Rider.Actions
{
  /// <summary>
  /// Unlike the other groups here, this ActionGroup is given no Id.
  /// </summary>
  [ActionGroup]
  public class RiderDiskManagementContextMenu : IAction
  {
    public RiderDiskManagementContextMenu(RiderOpenSnapshotFromList _1, CommonDiskManagementContextMenu common)
    {
    }
  }
}
