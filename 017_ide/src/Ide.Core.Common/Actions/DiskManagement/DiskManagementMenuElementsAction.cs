/*
 * Defines a standard-insert action group for disk management whose constructor receives the
 * open-in-viewer, save-temp-snapshot and delete-from-disk actions, in that order, with an empty
 * body.
 */
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.DotTrace.Ide.Core.Common.Actions.SnapshotList;

namespace JetBrains.DotTrace.Ide.Core.Common.Actions.DiskManagement
{
    [ActionGroup(ActionGroupInsertStyles.Standard)]
    public class CommonDiskManagementContextMenu : IAction
    {
        public CommonDiskManagementContextMenu(OpenInViewer openInViewer, SaveTempSnapshotAction saveTempAction, DeleteSnapshotFromDiskAction deleteFromDisk)
        {
        }
    }
}
