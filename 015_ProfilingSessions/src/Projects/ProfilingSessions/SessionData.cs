/*
 * Tracks one profiling session stored as a folder with an XML index file; the session is either
 * newly created and running, or loaded from disk as already finished. A wrapper supplies the
 * writer whose document is used both to write the index and, through CreateParser, to read it
 * back, so every query parses the live document. Snapshots are held as artifacts in an observable
 * collection. That collection is filled from the index at construction and then changed on the
 * main thread as snapshots are added, removed or found deleted on disk. Finish ends a running
 * session once and then replaces the wrapper with a SessionXmlWrapperWithoutObject, the same kind
 * a loaded session uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.Application.Components;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Implementation;
using JetBrains.Application.Threading;
using JetBrains.Common.Util;
using JetBrains.Diagnostics;
using JetBrains.Lifetimes;
using JetBrains.ProfilingInstance;
using JetBrains.ProfilingInstance.Api;
using JetBrains.ProfilingInstance.Api.Impl;
using JetBrains.ProfilingInstance.Diagnostics;
using JetBrains.Profiler.ProfilingSessions.Impl.ComponentModel;
using JetBrains.Profiler.ProfilingSessions.Transport;
using JetBrains.Profiler.Windows;
using JetBrains.Profiler.Windows.Impl;
using JetBrains.Util;
using JetBrains.Util.Logging;
using DataFlowCollectionEvents = JetBrains.DataFlow.CollectionEvents<JetBrains.Profiler.ProfilingSessions.Sessions.Artefact>;
using StandardPreconditions = JetBrains.DataFlow.StandardPreconditions;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public class SessionData : ISessionData
  {
    /// <summary>
    /// LoadSession looks for this file inside the session folder.
    /// </summary>
    public const string SettingsFileName = "sessionIndex.dtsession";

    private ISessionXmlWrapper mySessionXmlWrapper;

    /// <summary>
    /// Holds module paths collected from snapshots added during this run; Finish writes them to the
    /// index. Only the creating constructor sets this field, so it stays null for loaded sessions,
    /// and ContainsModuleFrom then reads module paths from the index instead.
    /// </summary>
    [CanBeNull]
    private readonly HashSet<FileSystemPath> myModulePathsStorage;

    /// <summary>
    /// Both properties can only be changed with ourReadonlyToken, so code outside this class sees
    /// them as read-only.
    /// </summary>
    private readonly DataFlow.Property<bool> myIsStarted;
    private readonly DataFlow.Property<DateTime> myEndTime;

    private readonly IThreading myThreading;

    private DataFlowCollectionEvents myArtifacts;

    public static SessionData CreateSession([NotNull] IThreading threading, [NotNull] FileSystemPath sessionFolder, [NotNull] XmlNode configuration)
    {
      return new SessionData(threading, sessionFolder, configuration);
    }

    /// <summary>
    /// Returns null when the index path is not absolute, when the file is missing or when loading
    /// throws, so callers must check the result.
    /// </summary>
    public static SessionData LoadSession([NotNull] IThreading threading, [NotNull] FileSystemPath sessionFolder)
    {
      return Logger.CatchSilent(() =>
      {
        var path = sessionFolder.Combine(SettingsFileName);
        return path.IsAbsolute && path.ExistsFile
          ? new SessionData(threading, path)
          : null;
      }, null);
    }

    /// <summary>
    /// Because this is a set, a process GUID that is reported twice is kept only once.
    /// </summary>
    private readonly HashSet<Guid> myProfiledProcesses = new HashSet<Guid>();

    private SessionData([NotNull] IThreading threading, [NotNull] FileSystemPath sessionFolder, [NotNull] XmlNode configuration)
    {
      if (sessionFolder == null)
        throw new ArgumentNullException("sessionFolder");
      if (configuration == null)
        throw new ArgumentNullException("configuration");

      myThreading = threading ?? throw new ArgumentNullException("threading");
      myModulePathsStorage = new HashSet<FileSystemPath>();
      // A newly created session starts out running.
      myIsStarted = new DataFlow.Property<bool>("Session.IsStarted", true).EnsureReadonly(ourReadonlyToken);
      SessionIndex = sessionFolder.Combine(SettingsFileName);

      var sessionWriter = SessionXmlWriter.CreateNew(SessionIndex, configuration);
      mySessionXmlWrapper = new SessionXmlWrapperWithObject(sessionWriter);

      StartSessionTime = DateTime.UtcNow;
      // The end time starts at the current time and is replaced when Finish runs.
      var endTime = DateTime.UtcNow;
      myEndTime = new DataFlow.Property<DateTime>("SessionEndTime", endTime).EnsureReadonly(ourReadonlyToken);

      Init(sessionFolder);
    }

    private SessionData([NotNull] IThreading threading, [NotNull] FileSystemPath sessionIndex)
    {
      if (sessionIndex == null)
        throw new ArgumentNullException("sessionIndex");

      // A loaded session is never running, so calling Finish on it throws.
      myIsStarted = new DataFlow.Property<bool>("Session.IsStarted", false).EnsureReadonly(ourReadonlyToken);
      myThreading = threading ?? throw new ArgumentNullException("threading");
      SessionIndex = sessionIndex;
      mySessionXmlWrapper = new SessionXmlWrapperWithoutObject(SessionIndex);

      var parser = CreateParser().NotNull;
      var times = parser.ExtractSessionTiming();
      StartSessionTime = times.Item1;
      myEndTime = new DataFlow.Property<DateTime>("SessionEndTime", times.Item2).EnsureReadonly(ourReadonlyToken);

      // The parser is passed on so that Init does not build a second parser over the same
      // document.
      Init(sessionIndex.Directory, parser);
    }

    private void Init([NotNull] FileSystemPath sessionFolder, [CanBeNull] SessionXmlParser sessionXmlParser = null)
    {
      if (sessionFolder == null)
        throw new ArgumentNullException("sessionFolder");

      myArtifacts = new DataFlow.CollectionEvents<Artefact>(Lifetime.Eternal, "ArtefactsCollection");
      var parser = sessionXmlParser ?? CreateParser().NotNull;
      Configuration = new SessionConfiguration(parser);
      var allArtifacts = parser.ExtractArtifacts(sessionFolder, this);
      // Index entries whose snapshot file no longer exists are dropped.
      var artifactsReallyExist = allArtifacts.Where(a => a.Path.ExistsFile).ToArray();
      // The collection is filled through ExecuteOrQueue, so if the session is built off the main
      // thread, Artifacts can still be empty right after construction.
      myThreading.ExecuteOrQueue("myArtifacts.AddRange", () => myArtifacts.AddRange(artifactsReallyExist));
    }

    public FileSystemPath SessionIndex { get; }

    public DataFlow.IProperty<bool> IsStarted => myIsStarted;

    public DateTime StartSessionTime { get; }

    public DataFlow.IProperty<DateTime> EndSessionTime => myEndTime;

    public FileSystemPath SessionFolder => SessionIndex.Directory;

    public string ProcessName { get; set; }

    public bool ContainsModuleFrom(IReadOnlySet<string> moduleNames)
    {
      // Only the file names of module paths are compared with moduleNames. When no parser can be
      // made, paths is null, and the comparison with true turns that into false.
      var paths = myModulePathsStorage ?? CreateParser().CanBeNull?.LazyExtractModulePaths();
      return paths?
        .WhereNotNull()
        .Select(p => p.Name)
        .Intersect(moduleNames)
        .Any() == true;
    }

    public void Finish()
    {
      if (!myIsStarted.Value)
        throw new InvalidOperationException("Cannot finish inactive session");
      // The end time is set before the timing is written so the index gets the new value.
      // IsStarted turns false only after the index has been flushed.
      myEndTime.SetValue(DateTime.UtcNow, ourReadonlyToken);
      var writer = mySessionXmlWrapper.Writer.NotNull;
      writer.UpdateSessionTiming(myEndTime.Value);
      writer.AddSessionModules(myModulePathsStorage);
      writer.FlushSessionToDisk();
      myIsStarted.SetValue(false, ourReadonlyToken);
      mySessionXmlWrapper = new SessionXmlWrapperWithoutObject(SessionIndex);
    }

    [NotNull]
    public SessionConfiguration Configuration { get; private set; }

    public DataFlow.ICollectionEvents<Artefact> Artifacts => myArtifacts;

    public IEnumerable<Guid> ProfiledProcesses => myProfiledProcesses;

    public void AddProfiledProcess(Guid processGuid, string executable)
    {
      myProfiledProcesses.Add(processGuid);
      // Only the first non-empty executable name is kept and written to the index; later processes
      // do not change it.
      if (string.IsNullOrEmpty(ProcessName))
      {
        ProcessName = executable;
        mySessionXmlWrapper.Writer.NotNull.AddProcessName(executable);
      }
    }

    public void IndexUpdatedExternally()
    {
      myThreading.AssertMainThread();
      Logger.LogMessage("[SessionData] Index file {0} was updated externally", SessionIndex);
      Logger.CatchSilent(() =>
      {
        // Annotations are re-read from the index and matched to artifacts by snapshot file name. A
        // blank or missing annotation never clears an existing one, and any exception is swallowed
        // by CatchSilent.
        var annotations = CreateParser().NotNull.GetSnapshotsAnnotations().AsArray();
        var artifacts = myArtifacts.ToArray();
        for (var index = 0; index < artifacts.Length; index++)
        {
          var artefact = artifacts[index];
          var annotation = annotations.FirstOrDefault(x => x.Name == artefact.Path.Name)?.Annotation;
          if (!annotation.IsNullOrWhitespace() && artefact.Annotation.Value != annotation)
            artefact.SetAnnotation(annotation);
        }
      });
    }

    public Optional<XmlElement> ReadConfigurationXml()
    {
      // Without a writer there is no document to parse, so Null is returned.
      var parser = CreateParser().CanBeNull;
      if (parser == null) return Optional<XmlElement>.Null;
      var node = parser.ExtractConfiguration();
      return new Optional<XmlElement>(node);
    }

    private Optional<SessionXmlParser>  CreateParser()
    {
      var writer = mySessionXmlWrapper.Writer.CanBeNull;
      return writer == null ? Optional<SessionXmlParser>.Null : new Optional<SessionXmlParser>(new SessionXmlParser(writer.Document));
    }

    public void CheckSnapshotsRemovedExternally()
    {
      myThreading.AssertMainThread();
      Logger.LogMessage("[SessionData] Checking for externally deleted snapshots of {0}", this.SessionFolder);
      // The loop works on a copy, so removing items does not disturb the enumeration.
      // SnapshotExists returns true when the file is missing, so this drops artifacts whose file
      // is gone. They are removed from the collection only, not from the index.
      foreach (var artifact in myArtifacts.ToArray().Where(SnapshotExists))
        myArtifacts.Remove(artifact);
    }

    public bool TryDelete()
    {
      return Logger.CatchSilent(() =>
      {
        string[] files = null;
        try
        {
          // Access denied returns false and deletes nothing. A missing folder leaves files null
          // and goes on to Delete, which then returns true.
          files = Directory.GetFiles(SessionFolder.FullPath);
        }
        catch (UnauthorizedAccessException)
        {
          return false;
        }
        catch (DirectoryNotFoundException)
        {
          // assume directory already removed and return true at the end
        }
        // If any file in the folder is locked, nothing is deleted.
        if (files != null && files.Any(FilesEx.IsFileLocked))
          return false;
        SessionFolder.Delete();
        return true;
      }, false);
    }

    public Artefact AddSnapshot(FileSystemPath snapshotPath, string processName, string commandLine = null)
    {
      myThreading.AssertMainThread();

      // Without file info, both times fall back to the current local time.
      var creationTime = snapshotPath.Info?.CreationTimeUtc ?? DateTime.Now;
      var modificationTime = snapshotPath.Info?.ModificationTimeUtc ?? DateTime.Now;
      var tag = "";
      var artefact = new Artefact(this, snapshotPath, processName, commandLine, creationTime, modificationTime, tag);
      // Module paths are read from the snapshot file itself and merged into the set that Finish
      // writes to the index.
      myModulePathsStorage.AddRange(GetModulePaths(artefact));

      myArtifacts.Add(artefact);
      mySessionXmlWrapper.Writer.NotNull.AddSnapshot(artefact);

      return artefact;
    }

    public void SetSnapshotAnnotation(string snapshotName, string annotation)
    {
      mySessionXmlWrapper.Writer.NotNull.SetSnapshotAnnotation(snapshotName, annotation);
    }

    public void RemoveSnapshot(IArtefact artefact)
    {
      myThreading.AssertMainThread();

      Logger.LogMessage(LoggingLevel.INFO, "[SessionData] Removing snapshot {0} from {1}", artefact.Path.Name, SessionFolder);
      // The cast throws InvalidCastException for an IArtefact that is not an Artefact. The index
      // entry is then removed by file name.
      myArtifacts.Remove((Artefact) artefact);
      RemoveSnapshotFromIndex(artefact);
    }

    private void RemoveSnapshotFromIndex(IArtefact artefact)
    {
      mySessionXmlWrapper.Writer.NotNull.RemoveSnapshot(artefact.Path.Name);
    }

    /// <summary>
    /// Returns true when the snapshot file is missing; CheckSnapshotsRemovedExternally uses this to
    /// choose which artifacts to drop.
    /// </summary>
    private static bool SnapshotExists(IArtefact artefact)
    {
      return !artefact.Path.ExistsFile;
    }

    private IEnumerable<FileSystemPath> GetModulePaths(IArtefact artefact)
    {
      // Strings that cannot be parsed, or that parse to empty paths, are dropped.
      return ReadModulePaths(artefact)
        .Select(s => FileSystemPath.TryParse(s))
        .Where(p => !p.IsNullOrEmpty());
    }

    private IEnumerable<string> ReadModulePaths(IArtefact artefact)
    {
      var corePaths = ReadCoreModulePaths(artefact).AsIList();
      // The ETW reader is used only when the core reader found no paths and the session's
      // profiling type is Timeline.
      if (corePaths.IsEmpty() && Configuration.ProfilingOptions.ProfilingType == ProfilingType.Timeline)
        return ReadEtwModulePaths(artefact);
      return corePaths;
    }

    private static IEnumerable<string> ReadEtwModulePaths(IArtefact artefact)
    {
      IEnumerable<string> paths = null;
      // The reader is tied to a lifetime that ends when Lifetime.Using returns.
      Lifetime.Using(lifetime =>
      {
        var reader = new EtwJustModulePathReader(lifetime, artefact.Path);
        paths = reader.ReadModulePath();  
      });
      return paths;
    }
    
    private static IEnumerable<string> ReadCoreModulePaths(IArtefact artefact)
    {
      IEnumerable<string> paths = null;
      Lifetime.Using(lifetime =>
      {
        var reader = new PerformanceJustModulePathReader(lifetime, artefact.Path);
        paths = reader.ReadModulePath();  
      });
      return paths;
    }

    /// <summary>
    /// A single shared token guards the IsStarted and end-time properties of every session.
    /// </summary>
    private static readonly StandardPreconditions.ReadonlyToken ourReadonlyToken = new StandardPreconditions.ReadonlyToken("Session");
  }

  /// <summary>
  /// Pairs a snapshot file name with its annotation text.
  /// </summary>
  public class SnapshotAnnotation
  {
    public string Name;
    public string Annotation;
  }
}
