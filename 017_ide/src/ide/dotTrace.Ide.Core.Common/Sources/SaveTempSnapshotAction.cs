/*
 * Exports temporary snapshots through ExportSnapshotLogic. Once each export's lifetime ends
 * without error, it replaces the temporary entry in the recent-snapshots list with the saved file.
 */
using System.Linq;
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.Common.Util.Snapshot.Recent;
using JetBrains.DotTrace.DataStructures;
using JetBrains.DotTrace.Features.Export;
using JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions;
using JetBrains.DotTrace.Ide.Core.Common.Actions.SnapshotList;
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;
using JetBrains.Util;

namespace JetBrains.DotTrace.Ide.Core.Common.Actions.SnapshotList
{
  [Action("DotTraceVSSaveSnapshot", "Save To...", Id = 80107)]
  public class SaveTempSnapshotAction : IExecutableAction
  {
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var artifacts = context.GetData(DotTraceIdeDataConstants.Snapshots);
      // Enabled only when every selected snapshot is temporary and has its index file, and then
      // ExportSnapshotLogic makes the final decision; All is true for an empty list, so an empty
      // selection still reaches ExportSnapshotLogic.Update.
      if ((artifacts == null) || !artifacts.All(a => a.IsTemporary && a.IsIndexFileExists.Value))
        return false;

      return ExportSnapshotLogic.Update(context);
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      // A null selection becomes an empty array, and non-temporary snapshots are filtered out.
      var allTemporarySnapshotsQuery = (context.GetData(DotTraceIdeDataConstants.Snapshots) ?? EmptyArray<IRecentSnapshot>.Instance)
        .Where(a => a.IsTemporary);
      var allTemporarySnapshots = allTemporarySnapshotsQuery.ToArray();
      // With more than five snapshots the user is asked to confirm, and answering No aborts before
      // anything is exported.
      if (MultipleSnapshotsActions.TooManyToExport(allTemporarySnapshots?.Length ?? 0))
        return;

      var snapshotsCollection = context.TryGetDotTraceComponent<IRecentSnapshotsCollection>();
      var snapshotInfoReader = context.TryGetDotTraceComponent<IRecentSnapshotInfoReader>();

      // If either component is missing, the action stops silently, after any confirmation has
      // already been shown.
      if (snapshotsCollection == null || snapshotInfoReader == null)
        return;

      foreach (var snapshot in allTemporarySnapshots.EmptyIfNull())
      {
        // Refreshing first means the existence check reads current state, so a snapshot whose
        // index file is gone is skipped.
        snapshotsCollection.RefreshSnapshot(snapshot);
        if (snapshot.IsIndexFileExists.Value)
        {
          var (snapshotTempLifetime, hasError, savedSnapshotPath) = ExportSnapshotLogic.Execute(
            context, snapshot.IndexFilePath, snapshot.CreateExportFileName(), "dotTrace Profiler");
          // A null saved path means nothing was saved, so the list is left unchanged.
          if (savedSnapshotPath != null)
          {
            // The list swap waits until the export lifetime terminates and runs only if hasError
            // is false at that point. The temporary entry is removed with the first flag true, and
            // the saved file is added with the original start time and last access date.
            snapshotTempLifetime.OnTermination(() =>
            {
              if (!hasError.Value)
              {
                snapshotsCollection.TryRemoveSnapshot(snapshot, true, false);
                snapshotsCollection.AddPreparedSnapshot(savedSnapshotPath, snapshotInfoReader, false, savedSnapshotPath.Name,
                  snapshot.StartTimeUtc, snapshot.LastAccessDate.Value);
              }
            });
          }
        }
      }
    }
  }
}
