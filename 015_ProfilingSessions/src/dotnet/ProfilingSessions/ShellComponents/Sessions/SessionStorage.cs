/*
 * Works out where profiling sessions are stored on disk. The current snapshot store is exposed as
 * a property taken from the settings provider, all store paths are listed for loading old
 * sessions, and new session folders are created under a "Temp" subfolder of the current store.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.ProfilingInstance;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Profiler.ProfilingSessions.Util;
using JetBrains.Util;

namespace JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions
{
  [ShellComponent]
  public class SessionStorage
  {
    private const string SessionsTempFolder = "Temp";

    private readonly ISnapshotsSettingsProvider mySettingsProvider;

    public SessionStorage([NotNull] ISnapshotsSettingsProvider settingsProvider)
    {
      mySettingsProvider = settingsProvider;

      // This is the provider's own property object, so later changes to the current store show up
      // here without copying.
      SnapshotStorageFolder = settingsProvider.CurrentSnapshotsStore;
    }

    public IProperty<FileSystemPath> SnapshotStorageFolder { get; }

    public IEnumerable<FileSystemPath> GetAllStorePaths()
    {
      // Old paths come first and the current store last; Distinct drops repeats, so a store listed
      // twice is scanned only once.
      return mySettingsProvider.OldStorePaths.Concat(new[] {mySettingsProvider.CurrentSnapshotsStore.Value}).Distinct();
    }

    [NotNull]
    public FileSystemPath CreateSessionFolder(ISessionErrorsHandler errorsHandler)
    {
      // The store is read at call time, so after the store setting changes, new sessions go to the
      // new location.
      var sessionTempFolder = SnapshotStorageFolder.Value / SessionsTempFolder;
      return SessionsUtil.CreateSessionDirectory(sessionTempFolder);
    }
  }
}
