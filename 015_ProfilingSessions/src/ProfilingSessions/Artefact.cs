/*
 * Represents one saved snapshot on disk together with the session that produced it, and provides
 * helpers for deleting it, sizing it and naming it. Path is the snapshot's index file, and
 * companion files begin with that file's name, which CalculateSize depends on. A new annotation
 * goes both to an observable property and to the parent session. The naming helpers read
 * ParentSession.Configuration directly, so they need an artefact that has a parent session, even
 * though the constructor accepts null.
 */
using System;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.Common.Util.Shell.Viewers;
using JetBrains.DataFlow;
using JetBrains.Profiler.ProfilingSessions.Util;
using JetBrains.Profiler.Snapshot.Storage;
using JetBrains.Util;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public class Artefact : IArtefact
  {
    public FileSystemPath Path { get; }
    public DateTime CreationTimeUtc { get; }
    public DateTime ModificationTimeUtc { get; }
    public IProperty<string> Annotation { get; }
    public SessionData ParentSession { get; }
    public string ProcessName { get; }
    public string CommandLine { get; }

    public Artefact([CanBeNull] SessionData parentSession,
      [NotNull] FileSystemPath path, 
      string processName,
      string commandLine,
      DateTime creationTimeUtc,
      DateTime modificationTimeUtc,
      string annotation)
    {
      // Path is the only argument that is checked; a null parent session is allowed.
      if (path == null) { throw new ArgumentNullException("path"); }

      ParentSession = parentSession;
      Path = path;
      ProcessName = processName;
      CommandLine = commandLine;
      CreationTimeUtc = creationTimeUtc;
      ModificationTimeUtc = modificationTimeUtc;
      Annotation = new Property<string>("Artefact.Annotation", annotation);
    }

    /// <summary>
    /// Updates the observable property first. If there is a parent session, it then stores the
    /// annotation there under the index file's name; without a parent session, only the property
    /// changes.
    /// </summary>
    public void SetAnnotation(string annotation)
    {
      Annotation.SetValue(annotation);
      ParentSession?.SetSnapshotAnnotation(Path.Name, annotation);
    }

    /// <summary>
    /// Deletes only when the index file exists and none of the files returned by
    /// SnapshotUtil.GetFiles is locked. Otherwise nothing is removed and the method returns false.
    /// </summary>
    public bool TryDelete()
    {
      var path = Path;

      if (path.ExistsFile && !SnapshotUtil.GetFiles(path).Any(IsLocked))
      {
        SnapshotUtil.Delete(NullProgressIndicator.Instance, path);
        return true;
      }

      return false;
    }

    /// <summary>
    /// A file counts as locked when it cannot be opened for reading with no sharing. Any
    /// IOException counts, including a file that has vanished. The probe stream is closed in
    /// finally so the check itself does not keep the file open.
    /// </summary>
    private static bool IsLocked(FileSystemPath file)
    {
      var fileInfo = new FileInfo(file.FullPath);
      System.IO.FileStream stream = null;

      try
      {
        stream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.None);
      }
      catch (IOException)
      {
        return true;
      }
      finally
      {
        if (stream != null) { stream.Close(); }
      }

      return false;
    }

    public void OpenSnapshotInViewer([NotNull] OpenSnapshotUtil openSnapshotUtil, string reason)
    {
      if (openSnapshotUtil == null) { throw new ArgumentNullException("openSnapshotUtil"); }

      // The viewer receives the label that PresentableName below computes.
      openSnapshotUtil.OpenInExternalViewer(Path, this.PresentableName(), reason);
    }
  }

  public static class ArtefactExtensions
  {
    /// <summary>
    /// Adds up the lengths of the files in the index file's directory whose names start with the
    /// index file's name. For example, snap.dtp, snap.dtp.0000 and snap.dtp.0001 are all counted.
    /// </summary>
    public static long CalculateSize(this IArtefact artefact)
    {
      var indexFile = artefact.Path;

      return indexFile.Directory.GetChildFiles(indexFile.Name + '*', PathSearchFlags.None)
                                 .Aggregate(0L, (size, file) => size + file.GetFileLength());
    }


    /// <summary>
    /// For JetLauncher processes, the launched Class.Method replaces the process name, but only
    /// when it can be parsed from the session arguments.
    /// </summary>
    public static string GetProcessPresentableName(this IArtefact artefact)
    {
      var session = artefact.ParentSession;
      var processPath = FileSystemPath.Parse(artefact.ProcessName);
      var processName = processPath.NameWithoutExtension;

      // add methodname for dotnet processes
      if (processName.Contains("JetLauncher"))
      {
        var methodName = GetLanchedMethodName(session);
        if (methodName != null)
          return methodName;
      }

      return processName;
    }

    public static string GetApplicationName(this IArtefact artefact)
    {
      var processName = GetProcessPresentableName(artefact);
      return GetApplicationName(processName, artefact.ParentSession, artefact.CommandLine);
    }


    /// <summary>
    /// Attach sessions on dotnet processes are named by ProcessInfoHelpers from the command line.
    /// In every other case, the configured app name is added in parentheses unless it is empty or
    /// equals the process name without its extension, ignoring case. For example, "app.exe" with
    /// config "App" gives "app.exe", and with config "Srv" gives "app.exe (Srv)".
    /// </summary>
    public static string GetApplicationName(string processName, SessionData session, string cmdLine = "")
    {
      var processPath = FileSystemPath.Parse(processName);
      var processNameWoExt = processPath.NameWithoutExtension;

      if ((session.Configuration.ApplicationKind == ApplicationKind.Attach) && processName.Contains("dotnet"))
      {
        return Profiler.UiExtensions.ProcessInfoHelpers.GetPresentableName(processName, cmdLine);
      }

      var configName = session.Configuration.PresentableAppName;

      if (processNameWoExt.Equals(configName, StringComparison.InvariantCultureIgnoreCase) ||
          string.IsNullOrEmpty(configName))
        return processName;
      return processName + " (" + configName + ")";
    }

    public static bool IsTimeline(this IArtefact artefact)
    {
      return SessionDataExtension.IsTimeline(artefact.ParentSession);
    }

    /// <summary>
    /// Needs the literal /Launcher::Mode:InvokeMethod plus ClassName and MethodName values. Only
    /// the last dotted part of the class is kept, so "A.B.Foo" with "Run" gives "Foo.Run".
    /// </summary>
    private static string GetLanchedMethodName(SessionData session)
    {
      var args = session.Configuration.Arguments;
      if (!args.Contains("/Launcher::Mode:InvokeMethod"))
        return null;
      if (GetArgumentValue(args, "Mode") != "InvokeMethod")
        return null;
      var classname = GetArgumentValue(args, "ClassName");
      var methodName = GetArgumentValue(args, "MethodName");
      if (classname == null || methodName == null)
        return null;

      var classShortName = classname.Split('.').Last();
      return classShortName + "." + methodName;
    }

    [CanBeNull]
    private static string GetArgumentValue(string argStr, string arg)
    {
      // The argument name is inserted into the pattern, and the captured value may contain
      // letters, digits, underscores and dots.
      const string t = "/Launcher::(TARGET):([0-9A-Za-z_\\.]+)";
      var pattern = t.Replace("(TARGET)", arg);
      var match = System.Text.RegularExpressions.Regex.Match(argStr, pattern);
      if (match.Groups.Count == 1)
        return null;
      return match.Groups[1].Value;
    }

    public static string PresentableName(this IArtefact artefact)
    {
      // Attach sessions, and AnyProcess sessions with a parsable process path, show the full
      // process path; an Attach session with an empty path gives null. All other sessions show the
      // configured presentable path, or the kind's name when that path is blank.
      var processPath = FileSystemPath.TryParse(artefact.ProcessName);
      var processName = processPath.IsEmpty ? null : processPath.FullPath;

      var kind = artefact.ParentSession.Configuration.ApplicationKind;
      switch (kind)
      {
        case ApplicationKind.Attach:
        case ApplicationKind.AnyProcess when !processPath.IsEmpty:
          return processName;
        
        default:
          var presentablePath = artefact.ParentSession.Configuration.PresentablePath;
          return !StringUtil.IsNullOrWhitespace(presentablePath)
            ? presentablePath 
            : kind.GetName();
      }
    }
  }
}
