/*
 * Implements a "Show in Explorer" action for selected snapshots. Update enables it only when the
 * data context has a file-locating component and at least one snapshot. Execute then asks that
 * component to reveal each snapshot's index file.
 */
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.Controls.FileSystem;
using JetBrains.Diagnostics;
using JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions;
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;
using JetBrains.Util;

namespace JetBrains.DotTrace.Ide.Core.Common.Actions.SnapshotList
{
    [Action("", "Show in Explorer")]
    public class ShowInExplorerAction : IExecutableAction
    {
        public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
        {
            var locateFile = context.TryGetComponent<ICommonLocateFile>();
            if (locateFile == null)
                return false;

            // A non-null name from the locator replaces the menu text, and null keeps the
            // attribute's title.
            var actionName = locateFile.LocateActionName();
            if (actionName != null)
                presentation.Text = actionName;

            var recentSnapshots = context.GetData(DotTraceIdeDataConstants.Snapshots);
            return !recentSnapshots.IsNullOrEmpty();
        }

        public void Execute(IDataContext context, DelegateExecute nextExecute)
        {
            var locateFile = context.TryGetComponent<ICommonLocateFile>();
            if (locateFile == null)
                return;

            var recentSnapshots = context.GetData(DotTraceIdeDataConstants.Snapshots);
            if (recentSnapshots.IsNullOrEmpty())
                return;

            // LocateFile is called once per snapshot, so selecting several snapshots gives several
            // calls.
            foreach (var snapshot in recentSnapshots)
            {
                var filePath = snapshot.IndexFilePath;
                // Any existence state other than Missing passes the file itself; a missing index
                // file falls back to its directory so that a location can still be shown.
                locateFile.LocateFile(filePath.Exists != FileSystemPath.Existence.Missing
                    ? filePath
                    : filePath.Directory);
            }
        }
    }
}
