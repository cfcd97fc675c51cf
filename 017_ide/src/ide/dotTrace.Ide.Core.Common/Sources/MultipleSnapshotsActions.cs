/*
 * Guards bulk open and export operations by asking the user to confirm when more than five
 * snapshots are involved.
 */
using JetBrains.DotTrace.DataStructures.resources;
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;
using JetBrains.Util;

namespace JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions
{
  public static class MultipleSnapshotsActions
  {
    public const int OpenSnapshotThreshold = 5;
    public const int ExportSnapshotThreshold = 5;

    /// <summary>
    /// Returns true, meaning abort, only when count exceeds 5 and the user answers No; for example,
    /// 5 returns false without asking, while 6 shows the prompt.
    /// </summary>
    public static bool TooManyToOpen(int count)
    {
      if (count <= OpenSnapshotThreshold)
        return false;
      return !MessageBox.ShowYesNo(string.Format(UIResources.TooManySnapshotsSimulatneously, "open", count), "");
    }

    /// <summary>
    /// Same rule as TooManyToOpen, with "export" placed into the shared message.
    /// </summary>
    public static bool TooManyToExport(int count)
    {
      if (count <= ExportSnapshotThreshold)
        return false;
      return !MessageBox.ShowYesNo(string.Format(UIResources.TooManySnapshotsSimulatneously, "export", count), "");
    }
  }
}
