using System;
using System.Collections.Generic;
using JetBrains.Application.Components;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;
using JetBrains.ProfilingInstance;
using JetBrains.Util;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public enum ApplicationKind
  {
    StandaloneApp, DotNetExe = StandaloneApp,
    CoreClr, DotNetCore = CoreClr,
    WcfLibrary,
    WindowsService,
    IISExpressApp,
    IISServer,
    AnyProcess,
    Attach,
    MetroApp,
    Mono,
    Unity,
    UnitTests,
    Obsolete,
  }

  public enum HostType { Local, Remote }

  public enum RecentSnapshotState { None, Temporary, Saved }

  /// <summary>A snapshot of a session.</summary>
  public interface IArtefact
  {
    FileSystemPath Path { get; }
    DateTime CreationTimeUtc { get; }
    DateTime ModificationTimeUtc { get; }
    IProperty<string> Annotation { get; }
    SessionData ParentSession { get; }
    string ProcessName { get; }
    string CommandLine { get; }
    void SetAnnotation(string annotation);
    bool TryDelete();
  }

  public interface ISessionData
  {
    SessionConfiguration Configuration { get; }
    ICollectionEvents<Artefact> Artifacts { get; }
    IProperty<DateTime> EndSessionTime { get; }
  }

  public interface ISessionXmlWrapper
  {
    Optional<SessionXmlWriter> Writer { get; }
  }

  public interface ISessionCollection
  {
    ICollectionEvents<SessionData> Sessions { get; }
    bool TryDeleteSession(SessionData session);
    ISignal<SessionData> OnRegister { get; }
    ISignal<SessionData> OnUnregister { get; }
    /// <summary>Whether a session is running.</summary>
    IProperty<bool> HasRegisteredSession { get; }
  }

  /// <summary>The session of a profiling run, made and finished from what the run reports.</summary>
  public interface ICurrentSessionController : IProfilerResultsHandler
  {
    ISignal<SessionData> SessionCreated { get; }
    ISignal<SessionData> SessionFinished { get; }
    ISignal<Pair<IRecentSnapshot, ProfileeProcessInfo>> SnapshotDone { get; }
    SessionData Data { get; }
    void StartNewSession();
  }

  public interface ISessionErrorsHandler
  {
    void FailedProfile(Exception exception);
    void MoveToStorageFailed(string originalPath);
  }

  public interface ILauncherUI
  {
    IProgressIndicator GetProgressor(Lifetime lifetime);
  }

  public interface IUIComponentsBuilder
  {
    UIComponents Build();
  }

  /// <summary>The icon of an application's file.</summary>
  public interface IAppIconExtractor
  {
    System.Windows.Media.ImageSource GetAppIcon(FileSystemPath path);
  }

  public interface IPerformElevation
  {
    ProfileConfiguration IfNecessary(ProfileConfiguration config);
  }

  /// <summary>Where snapshots are stored, the stores used before, and the limits of the temporary snapshots kept.</summary>
  public interface ISnapshotsSettingsProvider
  {
    IProperty<FileSystemPath> CurrentSnapshotsStore { get; }
    IEnumerable<FileSystemPath> OldStorePaths { get; }
    /// <summary>Whether every snapshot taken is kept in the temporary storage.</summary>
    IProperty<bool> IsAutoSaveEnabled { get; }
    /// <summary>Days a temporary snapshot is kept after it was last opened; 0 for ever.</summary>
    IProperty<int> CleanupThreshold { get; }
    /// <summary>Gigabytes the temporary snapshots may take; 0 for no limit.</summary>
    IProperty<int> CleanupSizeThreshold { get; }
  }
}

// namespaces that the session files import and use nothing of
namespace JetBrains.Profiler.ProfilingSessions.Zones { }
namespace JetBrains.Profiler.ProfilingSessions.Transport { }
namespace JetBrains.Profiler.ProfilingSessions.Impl.ComponentModel { }
