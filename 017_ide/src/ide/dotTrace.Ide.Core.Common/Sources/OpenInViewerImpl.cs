/*
 * Action that opens the selected snapshots in the standalone dotTrace viewer. It is placed first
 * in the OpenInViewer group and marked for the Windows NT host zone. Update hides the item unless
 * OpenSnapshotUtil is available and at least one selected snapshot has an index file. Execute
 * refreshes each selected snapshot in the recent-snapshots collection before deciding whether to
 * open it.
 */
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Common.Util.Shell.Viewers;
using JetBrains.DotTrace.DataStructures;
using JetBrains.DotTrace.DataStructures.Zones;
using JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions;
using JetBrains.DotTrace.Ide.Core.Common.Actions.SnapshotList;
using JetBrains.DotTrace.Ide.Core.Common.ShellComponents;
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;
using JetBrains.Util;

namespace JetBrains.DotTrace.Ide.Core.Common.Actions.SnapshotList
{
  [Action("DotInstantOpenInViewer", "Open in standalone dotTrace"), ZoneMarker(typeof(IWindowsNtHostZone))]
  public class OpenInViewerImpl :
    IExecutableAction, IInsertFirst<OpenInViewer> {
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var openSnapshotUtil = context.TryGetDotTraceComponent<OpenSnapshotUtil>();
      if (openSnapshotUtil != null && context.HasValidArtifacts())
      {
        return true;
      }
      // The item is hidden, not just disabled, so it does not appear in the menu when it cannot
      // run.
      presentation.Visible = false;
      return false;
    }


    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var util = context.GetDotTraceComponent<OpenSnapshotUtil>();
      var ideOpenReason = context.GetDotTraceComponent<IdeOpenReason>();
      var recentSnapshots = context.GetDotTraceComponent<IRecentSnapshotsCollection>();

      var artefacts = context.GetData(DotTraceIdeDataConstants.Snapshots);

      // A null selection gives an empty loop.
      foreach (var recentSnapshot in artefacts.EmptyIfNull())
      {
        // Refreshing first means the existence check below reads the snapshot's current state.
        recentSnapshots.RefreshSnapshot(recentSnapshot);
        // Each qualifying snapshot is opened separately with the IDE's open reason; a snapshot
        // that fails either check is skipped without a message.
        if (recentSnapshot.IsIndexFileExists.Value && util.CanOpenInExternalViewer(recentSnapshot.IndexFilePath))
          util.OpenInExternalViewer(recentSnapshot.IndexFilePath, recentSnapshot.Name.Value, ideOpenReason.Reason);
      }
    }
  }
}
