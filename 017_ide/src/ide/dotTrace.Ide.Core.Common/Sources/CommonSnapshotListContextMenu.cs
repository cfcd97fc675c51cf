/*
 * Declares an action group with no insert style whose constructor takes the open-in-viewer group
 * and the save, remove and show-in-explorer actions but keeps none of them.
 */
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;

namespace JetBrains.DotTrace.Ide.Core.Common.Actions.SnapshotList
{
  [ActionGroup(ActionGroupInsertStyles.None)]
  public class CommonSnapshotListContextMenu : IAction
  {
    public CommonSnapshotListContextMenu(OpenInViewer a1, SaveTempSnapshotAction a2, RemoveSnapshotFromListAction a3, ShowInExplorerAction a4)
    {
    }
  }
}
