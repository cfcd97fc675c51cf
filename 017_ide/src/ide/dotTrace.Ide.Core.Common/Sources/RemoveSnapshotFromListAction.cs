/*
 * Action that removes the selected snapshots from the recent-snapshots list. Its default shortcut
 * is Delete and its action id is empty.
 */
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.DotTrace.DataStructures;
using JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions;
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;
using JetBrains.Util;

namespace JetBrains.DotTrace.Ide.Core.Common.Actions.SnapshotList
{
  [Action("", "Remove from List", DefaultShortcutText = "Delete")]
  public class RemoveSnapshotFromListAction : IExecutableAction
    {
    /// <summary>
    /// Enabled for a non-empty selection when the recent-snapshots collection component is
    /// available.
    /// </summary>
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var artefacts = context.GetData(DotTraceIdeDataConstants.Snapshots);
      var snapshotCollection = context.TryGetDotTraceComponent<IRecentSnapshotsCollection>();
      return artefacts != null && artefacts.Count > 0 && snapshotCollection != null;
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var snapshotCollection = context.GetDotTraceComponent<IRecentSnapshotsCollection>();
      var artifacts = context.GetData(DotTraceIdeDataConstants.Snapshots);
      // A null or empty selection does nothing.
      if (artifacts.IsNullOrEmpty())
        return;
      // Each snapshot is removed with both flags false, whereas SaveTempSnapshotAction passes true
      // as the first flag.
      foreach (var artefact in artifacts)
        snapshotCollection.TryRemoveSnapshot(artefact, false, false);
    }
  }
}
