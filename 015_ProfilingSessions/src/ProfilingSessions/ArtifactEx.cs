/*
 * Combines artefact operations with session bookkeeping and with export file naming.
 */
using JetBrains.Common.Util;
using JetBrains.Profiler.ProfilingSessions.Util;
using JetBrains.Util;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public static class ArtifactEx
  {
    /// <summary>
    /// The session drops the snapshot only after its files are really deleted, so a locked snapshot
    /// stays in the list.
    /// </summary>
    public static bool TryDeleteAndUpdateParentSession(this IArtefact artefact)
    {
      if (!artefact.TryDelete())
        return false;
      artefact.ParentSession.RemoveSnapshot(artefact);
      return true;
    }

    /// <summary>
    /// Uses the process file name without extension, or the profiling type when there is no process
    /// name. It adds the local creation time in brackets, then turns the whole string into a valid
    /// file name.
    /// </summary>
    public static string CreateExportFileName(this IArtefact artefact)
    {
      var app = artefact.ProcessName;
      var profilingType = SessionDataExtension.GetProfilingTypeString(artefact.ParentSession);
      var snapshotTime = artefact.CreationTimeUtc.ToLocalTime();
      var name = !StringUtil.IsNullOrEmpty(app)
        ? FileSystemPath.Parse(app).NameWithoutExtension
        : profilingType;
      
      name += " - [" + snapshotTime + "]";
      return ValidFilenameHelper.BuildValidFileName(name);
    }
  }
}
