/*
 * Opens a snapshot's storage with read sharing and scans its sections to extract only the module
 * path list. The reader and the storage are both disposed when the given lifetime ends, so
 * ReadModulePath has to run before that. Sections of other types are skipped, and if no module
 * path section is found the result is an empty list.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Snapshot.Interface.Section.ModulePath;
using JetBrains.Profiler.Snapshot.Legacy;
using JetBrains.Profiler.Snapshot.Legacy.Section;
using JetBrains.Profiler.Snapshot.Storage;
using JetBrains.Util;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public class PerformanceJustModulePathReader : SnapshotReader
  {
    private readonly ISnapshotStorage myStorage;
    private const uint Magic = 1179669572;
    private const int ModulePathSectionType = 272;

    public PerformanceJustModulePathReader([NotNull] Lifetime lifetime, [NotNull] FileSystemPath indexFile)
    {
      lifetime.AddDispose(this);
      myStorage = SnapshotUtil.Open(indexFile, FileShare.Read);
      lifetime.AddDispose(myStorage);
    }

    [NotNull]
    public IEnumerable<string> ReadModulePath()
    {
      IModulePathSection modSection = null;
      ReadSnapshot(myStorage, SnapshotHasValidMagic, NullProgressIndicator.Instance, section =>
      {
        if (section.Type == ModulePathSectionType)
          modSection = new ModulePathSection(section);
        return true;
      });
      if (modSection != null)
      {
        return GetModulePaths(modSection);
      }
      return EmptyList<string>.Instance;
    }

    /// <summary>
    /// Exactly three magic numbers are accepted; this predicate is handed to ReadSnapshot.
    /// </summary>
    private static bool SnapshotHasValidMagic(uint snapshotMagic)
    {
      if (snapshotMagic == Magic || snapshotMagic == 1296389188 || snapshotMagic == 1296389189)
        return true;

      return false;
    }

    [NotNull]
    private static IEnumerable<string> GetModulePaths(IModulePathSection section)
    {
      // Flattens the path values of every entry into one list that is built immediately.
      return section.All.SelectMany(p => p.Value).ToList();
    }
  }
}
