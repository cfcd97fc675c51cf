/*
 * Declares the open-from-dialog group, id 80600, whose only listed entry is
 * RiderOpenSnapshotFromDialog.
 */
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;

namespace JetBrains.DotTrace.Ide.Rider.Actions
{
  [ActionGroup(Id = 80600)]
  public class RiderSnapshotListOpenFromDialog : IAction
  {
    public RiderSnapshotListOpenFromDialog(RiderOpenSnapshotFromDialog _1)
    {
    }
  }
}
