using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Profiler.ProfilingSessions.ShellComponents.RecentSnapshots.LiveCollection;
using JetBrains.Profiler.Snapshot;
using JetBrains.Profiler.Windows.Argument;
using JetBrains.Profiler.Windows.Info;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Xunit;

namespace Tests.DotTrace
{
  public class SessionFilesTests
  {
    private const string LauncherArguments = "/Launcher::Mode:InvokeMethod /Launcher::ClassName:Sample.Tests /Launcher::MethodName:Run";

    private static FileSystemPath WriteSnapshot(string folder, string name)
    {
      var path = FileSystemPath.Parse(Path.Combine(folder, name));
      SnapshotWriter.Write(path, SnapshotSections.PerformanceMagic, new (int, Action<BinaryWriter>)[]
      {
        (SnapshotSections.ModulePaths, writer =>
        {
          writer.Write(1);
          writer.Write("App.dll");
          writer.Write(1);
          writer.Write("/apps/App.dll");
        }),
      });
      return path;
    }

    [Fact]
    public void ASessionKeepsItsConfigurationAndAnnotatedSnapshotsInItsIndex()
    {
      using var lifetime = new LifetimeDefinition();
      var threading = new ShellLocks(lifetime.Lifetime);
      // A fresh folder per run keeps concurrent runs from sharing session files.
      var folder = FileSystemPath.Parse(Path.Combine(Path.GetTempPath(), "dottrace-session-" + Guid.NewGuid().ToString("N")));
      folder.CreateDirectory();
      var configuration = new ProfileConfiguration
      {
        Argument = new StandaloneArgument { FileName = "/apps/JetLauncher.exe", Arguments = LauncherArguments },
        Info = new PerformanceInfo { MeasureType = MeasureType.Tracing },
      };

      threading.Dispatcher.Invoke("Session", () =>
      {
        var session = SessionData.CreateSession(threading, folder, HostXmlUtil.ToXmlDocument(configuration).FirstChild);
        session.AddProfiledProcess(Guid.NewGuid(), "/apps/JetLauncher.exe");
        var kept = session.AddSnapshot(WriteSnapshot(folder.FullPath, "first.dtp"), "/apps/JetLauncher.exe", LauncherArguments);
        var removed = session.AddSnapshot(WriteSnapshot(folder.FullPath, "second.dtp"), "/apps/JetLauncher.exe");
        kept.SetAnnotation("slow start");
        session.RemoveSnapshot(removed);
        session.Finish();
        Assert.False(session.IsStarted.Value);
      });

      // Loads the session anew from the folder, so these assertions check what was written there
      // rather than the in-memory session.
      threading.Dispatcher.Invoke("Load", () =>
      {
        var loaded = SessionData.LoadSession(threading, folder);
        Assert.Equal(ApplicationKind.StandaloneApp, loaded.Configuration.ApplicationKind);
        Assert.Equal(MeasureType.Tracing, loaded.Configuration.ProfilingOptions.MeasureType);
        Assert.Equal("Tracing", loaded.GetProfilingTypeString());
        Assert.Equal("/apps/JetLauncher.exe", loaded.Configuration.PresentablePath);
        // Relies on the App.dll module name written into the ModulePaths section by WriteSnapshot.
        Assert.True(loaded.ContainsModuleFrom(new HashSet<string> { "App.dll" }));
        // The second snapshot was removed before Finish, so only the annotated one may remain.
        var artefact = Assert.Single(loaded.Artifacts);
        Assert.Equal("first.dtp", artefact.Path.Name);
        Assert.Equal("slow start", artefact.Annotation.Value);
        Assert.Equal(LauncherArguments, artefact.CommandLine);
        // Derived from LauncherArguments: ClassName Sample.Tests and MethodName Run give
        // "Tests.Run". The application name then adds the launcher's file name without extension
        // in parentheses.
        Assert.Equal("Tests.Run", artefact.GetProcessPresentableName());
        Assert.Equal("Tests.Run (JetLauncher)", artefact.GetApplicationName());
        Assert.True(loaded.TryDelete());
      });
      // TryDelete must remove the whole session folder, not just its files.
      Assert.False(folder.ExistsDirectory);
    }

    [Fact]
    public void ATimelineSnapshotWithoutModulesIsAddedToItsSession()
    {
      using var lifetime = new LifetimeDefinition();
      var threading = new ShellLocks(lifetime.Lifetime);
      var folder = FileSystemPath.Parse(Path.Combine(Path.GetTempPath(), "dottrace-session-" + Guid.NewGuid().ToString("N")));
      folder.CreateDirectory();
      var snapshot = folder.Combine("app.dtt");
      // Only a Run section and no ModulePaths, to show a timeline snapshot without modules is
      // still accepted.
      SnapshotWriter.Write(snapshot, SnapshotSections.TimelineMagic, new (int, Action<BinaryWriter>)[] { (SnapshotSections.Run, writer => writer.Write("App")) });
      var configuration = new ProfileConfiguration { Argument = new StandaloneArgument { FileName = "/apps/App" }, Info = new TimelineInfo() };

      threading.Dispatcher.Invoke("Session", () =>
      {
        var session = SessionData.CreateSession(threading, folder, HostXmlUtil.ToXmlDocument(configuration).FirstChild);
        session.AddSnapshot(snapshot, "/apps/App");
        Assert.Single(session.Artifacts);
        session.Finish();
        Assert.True(session.TryDelete());
      });
    }

    [Fact]
    public void SessionIndexesTellTheApplicationKindAndEqualAttachSessionsCompareEqual()
    {
      Assert.Equal(ApplicationKind.CoreClr, ApplicationKinds.GuessKind("CoreClrArgument"));
      Assert.Equal(ApplicationKind.Obsolete, ApplicationKinds.GuessKind("SilverlightArgument"));
      // Unknown argument type names throw rather than fall back to a default kind.
      Assert.Throws<ApplicationException>(() => ApplicationKinds.GuessKind("FooArgument"));

      SessionConfiguration Attach(string processName)
      {
        var document = new System.Xml.XmlDocument();
        document.LoadXml($"<Session><Configuration><Argument type=\"AttachArgument\"><ProcessId>42</ProcessId></Argument></Configuration><ProcessName>{processName}</ProcessName></Session>");
        return new SessionConfiguration(new SessionXmlParser(document));
      }
      Assert.Equal(Attach("/apps/App"), Attach("/apps/App"));
      // Equal sessions must also hash equally for use as dictionary or set keys.
      Assert.Equal(Attach("/apps/App").GetHashCode(), Attach("/apps/App").GetHashCode());
      Assert.NotEqual(Attach("/apps/App"), Attach("/apps/Other"));
      // The directory part of ProcessName is dropped: "/apps/App" gives "App".
      Assert.Equal("App", Attach("/apps/App").PresentableAppName);
      // A document without a Session element is rejected when the parser is built.
      Assert.Throws<ApplicationException>(() => new SessionXmlParser(new System.Xml.XmlDocument()));
    }

    [Fact]
    public void TemporarySnapshotsBrokenExpiredOrOverTheSizeLimitAreDeleted()
    {
      var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dottrace-cleanup-" + Guid.NewGuid().ToString("N"))).FullName;
      var collection = new Collection();
      Snapshot Add(string name, int daysAgo, bool temporary = true, bool exists = true)
      {
        // a gigabyte each, as their size is read from their files
        var snapshot = new Snapshot(FileSystemPath.Parse(Path.Combine(folder, name)), DateTime.UtcNow.AddDays(-daysAgo), temporary, exists ? 1L << 30 : 0);
        // Only existing snapshots get an index file. "broken" has none and reports size zero.
        if (exists) File.WriteAllText(snapshot.IndexFilePath.FullPath, name);
        collection.Snapshots.Add(snapshot);
        return snapshot;
      }
      var broken = Add("broken", 1, exists: false);
      var expired = Add("expired", 40);
      var oldest = Add("oldest", 3);
      Add("older", 2);
      Add("newest", 1);
      // Older than any other snapshot but not temporary, so it must survive the cleanup.
      Add("saved", 100, temporary: false);

      // With 30 and 2 passed here, the 40-day-old snapshot counts as expired. Of the three
      // one-gigabyte temporary snapshots left, only the oldest goes, which leaves two.
      TempStorageCleanupComponent.DeleteExpiredSnapshots(collection, 30, 2, Logger.GetLogger<SessionFilesTests>());

      // Assert.Equal compares the sequences in order, so this also pins the removal order: broken
      // first, then expired, then oldest.
      Assert.Equal(new[] { broken, expired, oldest }, collection.Removed);
      Directory.Delete(folder, true);
    }

    /// <summary>
    /// Test double of IRecentSnapshot carrying only the path, last access date, temporary flag and
    /// size set by the test.
    /// </summary>
    private sealed class Snapshot : IRecentSnapshot
    {
      public Snapshot(FileSystemPath path, DateTime lastAccess, bool temporary, long size)
      {
        Size = new Property<long>("Size", size);
        IndexFilePath = path;
        LastAccessDate = new Property<DateTime>("LastAccessDate", lastAccess);
        IsTemporary = temporary;
      }

      public FileSystemPath IndexFilePath { get; }
      public IProperty<string> Name => null;
      public IProperty<bool> IsFavorite => null;
      public IProperty<DateTime> LastAccessDate { get; }
      public IProperty<bool> ShowInList => null;
      public IProperty<bool> IsIndexFileExists => null;
      public DateTime StartTimeUtc => default;
      public DateTime EndTimeUtc => default;
      public bool IsTemporary { get; }
      public IProperty<long> Size { get; }
      public string ProcessName => null;
      public string CommandLine => null;
      public ProfileConfiguration Configuration => null;
      public IEnumerable<FileSystemPath> Modules => null;
    }

    private sealed class Collection : IRecentSnapshotsCollection
    {
      public List<IRecentSnapshot> Removed { get; } = new List<IRecentSnapshot>();
      public ICollectionEvents<IRecentSnapshot> Snapshots { get; } = new ListEvents<IRecentSnapshot>(Lifetime.Eternal, "Snapshots");
      public ICollectionEvents<IRecentSnapshot> TempSnapshots => null;
      public void ForceInitialize() { }
      public void RefreshSnapshot(IRecentSnapshot snapshot) { }
      public IRecentSnapshot AddPreparedSnapshot(FileSystemPath snapshotPath, JetBrains.Common.Util.Snapshot.Recent.IRecentSnapshotInfoReader reader,
        bool isTemporary, string name, DateTime? creationDate = null, DateTime? lastOpenedDate = null) => null;

      /// <summary>
      /// Records the removal instead of touching the disk, so the test can assert what was removed
      /// and in which order. It always reports success.
      /// </summary>
      public bool TryRemoveSnapshot(IRecentSnapshot snapshot, bool removeFromDisk = true, bool throwOnFail = false)
      {
        Removed.Add(snapshot);
        return true;
      }
    }
  }
}
