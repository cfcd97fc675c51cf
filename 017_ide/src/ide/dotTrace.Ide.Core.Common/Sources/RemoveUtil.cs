/*
 * Deletes snapshots through ISessionRemover after a Yes/No confirmation.
 */
using JetBrains.Annotations;
using JetBrains.DotTrace.DataStructures.resources;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;
using JetBrains.Util;
using System.Collections.Generic;

namespace JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions
{
  public static class RemoveUtil
  {
    /// <summary>
    /// Answering No keeps the snapshot; a delete that returns false shows an error box.
    /// </summary>
    public static void TryDeleteSnapshot([NotNull] ISessionRemover remover, [NotNull] IRecentSnapshot artefact)
    {
      if (!MessageBox.ShowYesNo(UIResources.DeleteSnapshotConfirmationMessage, ""))
        return;
      if (!remover.TryDeleteSnapshot(artefact))
        MessageBox.ShowError(UIResources.DeleteSnapshotError, "");
    }

    /// <summary>
    /// One confirmation covers the whole sequence; the result of each delete is ignored, so
    /// failures go unreported.
    /// </summary>
    public static void TryDeleteSnapshots([NotNull]ISessionRemover remover, [NotNull] IEnumerable<IRecentSnapshot> artefact)
    {
      if (!MessageBox.ShowYesNo(UIResources.DeleteSnapshotsConfirmationMessage, ""))
        return;
      foreach (IRecentSnapshot snapshot in artefact)
        remover.TryDeleteSnapshot(snapshot);
    }
  }
}
