/*
 * Binds the dotTrace cleanup settings application-wide for the given lifetime and exposes them as
 * live properties, so later edits to DotTraceCleanupSettings reach subscribers without re-reading.
 * The snapshot store is worked out once, in the constructor, as dotTrace/Snapshots under the
 * host's persistent-data folder. Older stores are reported as an empty list.
 */
using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Util;

namespace JetBrains.Profiler.ProfilingSessions.Cleanup
{
  /// <summary>The snapshot store, in the host's data folder, and the cleanup limits of <see cref="DotTraceCleanupSettings"/>.</summary>
  [ShellComponent]
  public class SnapshotsSettingsProvider : ISnapshotsSettingsProvider
  {
    public SnapshotsSettingsProvider(Lifetime lifetime, ISettingsStore settingsStore, HostInfo hostInfo)
    {
      var settings = settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide);
      IsAutoSaveEnabled = settings.GetValueProperty(lifetime, (DotTraceCleanupSettings s) => s.IsAutoSaveEnabled);
      CleanupThreshold = settings.GetValueProperty(lifetime, (DotTraceCleanupSettings s) => s.CleanupThreshhold);
      CleanupSizeThreshold = settings.GetValueProperty(lifetime, (DotTraceCleanupSettings s) => s.CleanupSizeThreshhold);
      // A plain Property that is not bound to the settings store: it starts at the computed folder
      // and changes only when something sets it.
      CurrentSnapshotsStore = new Property<FileSystemPath>("SnapshotsSettingsProvider.CurrentSnapshotsStore",
        CompanyGlobalHostFolderLocations.GetHostFolder(hostInfo, HostFolderLifetime.PersistentData) / "dotTrace" / "Snapshots");
    }

    public IProperty<FileSystemPath> CurrentSnapshotsStore { get; }

    public IEnumerable<FileSystemPath> OldStorePaths => EmptyList<FileSystemPath>.Instance;

    public IProperty<bool> IsAutoSaveEnabled { get; }

    public IProperty<int> CleanupThreshold { get; }

    public IProperty<int> CleanupSizeThreshold { get; }
  }
}
