/*
 * Registers a "Delete From Disk" action bound by default to the Delete key; the class body is
 * empty, so all behavior comes from DeleteNodeBase.
 */
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions;

namespace JetBrains.DotTrace.Ide.Core.Common.Actions.DiskManagement
{
    [Action("DotInstantDeleteNode", "Delete From Disk", Id = 80104, DefaultShortcutText = "Delete")]
    public class DeleteSnapshotFromDiskAction : DeleteNodeBase, IExecutableAction
    {}
}
