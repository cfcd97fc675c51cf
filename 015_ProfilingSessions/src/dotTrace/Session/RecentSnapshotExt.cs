/*
 * Extension helpers for recent-snapshot records. They test whether a snapshot loaded any of a set
 * of modules, and build export file names of the form "<process> - [yyyy-MM-dd HH-mm-ss]" from the
 * process name and the local start time. They also build a display name that joins the snapshot's
 * process name with a name taken from the profiling configuration's argument, and they treat a
 * snapshot as broken when its index file no longer exists. Both public CreateExportFileName
 * overloads check their input and then share one private builder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Components;
using JetBrains.Common.Util;
using JetBrains.Common.Util.Snapshot.Recent;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Configuration.Argument;
using JetBrains.Profiler.UiExtensions;
using JetBrains.Profiler.Windows.Argument;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.Profiler.ProfilingSessions.RecentSnapshots
{
  public static class RecentSnapshotExt
  {
    public static bool ContainsModuleFrom([NotNull] this IRecentSnapshot snapshotInfo, [NotNull] IReadOnlySet<string> moduleNames)
    {
      if (snapshotInfo == null)
        throw new ArgumentNullException("snapshotInfo");

      if (moduleNames == null)
        throw new ArgumentNullException("moduleNames");

      // Null module entries are skipped, and matching is by exact module name through the
      // intersection.
      return moduleNames.Intersect(snapshotInfo.Modules.WhereNotNull().Select(p => p.Name)).Any();
    }

    public static string CreateExportFileName([NotNull] this IRecentSnapshot snapshotInfo)
    {
      if (snapshotInfo == null)
        throw new ArgumentNullException("snapshotInfo");

      if (snapshotInfo.ProcessName == null)
        throw new ArgumentNullException("ProcessName");

      return CreateExportFileName(snapshotInfo.ProcessName, snapshotInfo.StartTimeUtc);
    }

    public static string CreateExportFileName([NotNull] this IRecentSnapshotInfo snapshotInfo)
    {
      if (snapshotInfo == null)
        throw new ArgumentNullException("snapshotInfo");

      if (snapshotInfo.ProcessName == null)
        throw new ArgumentNullException("ProcessName");

      return CreateExportFileName(snapshotInfo.ProcessName, snapshotInfo.StartTimeUtc);
    }

    /// <summary>
    /// An empty process name falls back to "Snapshot". Otherwise the directory and extension are
    /// removed, so a path ending in "Foo.exe" becomes "Foo". The result then goes through
    /// ValidFilenameHelper to get a usable file name.
    /// </summary>
    private static string CreateExportFileName([NotNull] string processName, DateTime startTimeUtc)
    {
      if (processName == null)
        throw new ArgumentNullException("processName");

      var defaultProcessName = "Snapshot";
      var processNamePart = !StringUtil.IsNullOrEmpty(processName) ? FileSystemPath.Parse(processName).NameWithoutExtension : defaultProcessName;
      // The UTC start time is converted to local time before formatting, so the name shows the
      // user's wall-clock time.
      processNamePart = processNamePart + " - [" + startTimeUtc.ToLocalTime().ToSnapshotNameFormat() + "]";
      return ValidFilenameHelper.BuildValidFileName(processNamePart);
    }

    private static string ToSnapshotNameFormat(this DateTime dateTime)
    {
      // Fixed-width fields with dashes instead of colons, because a colon cannot appear in a
      // Windows file name.
      return string.Format("{0:0000}-{1:00}-{2:00} {3:00}-{4:00}-{5:00}", dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second);
    }

    public static string GetPresentableName([NotNull] this IRecentSnapshotInfo snapshotInfo, [CanBeNull] ProfileConfiguration configuration)
    {
      if (snapshotInfo == null)
        throw new ArgumentNullException("snapshotInfo");
      if (snapshotInfo.ProcessName == null)
        throw new ArgumentNullException("ProcessName");

      // With no configuration, the raw process name is returned unchanged, path and extension
      // included.
      if (configuration == null)
        return snapshotInfo.ProcessName;

      var processPresentableName = FileSystemPath.TryParse(snapshotInfo.ProcessName).NameWithoutExtension;
      // An attach session to a dotnet host process gets its name from the command line through a
      // string extension instead of from the configuration.
      if (configuration.Argument is AttachArgument && processPresentableName.Contains("dotnet"))
        return processPresentableName.GetPresentableName(snapshotInfo.CommandLine ?? "");

      var configurationName = GetPresentableName(configuration.Argument);
      // For example, process "Foo" with argument name "Foo" gives "Foo", while process "Foo" with
      // argument name "Bar" gives "Foo (Bar)".
      if (processPresentableName == configurationName)
        configurationName = null; // No need to expand if content got are exactly the same

      if (!StringUtil.IsNullOrEmpty(processPresentableName))
        return !StringUtil.IsNullOrEmpty(configurationName) ? $"{processPresentableName} ({configurationName})" : processPresentableName;

      // This is reached only when no short name could be taken from the process name. The argument
      // name is then shown first, followed by the raw process name in parentheses.
      if (!StringUtil.IsNullOrEmpty(configurationName))
        return !StringUtil.IsNullOrEmpty(snapshotInfo.ProcessName) ? $"{configurationName} ({snapshotInfo.ProcessName})" : configurationName;

      return snapshotInfo.ProcessName;
    }

    public static bool IsBroken(this IRecentSnapshot recentSnapshot)
    {
      // Only the index file's existence is checked, not its contents.
      return !recentSnapshot.IndexFilePath.ExistsFile;
    }

    /// <summary>
    /// Gets a short name for each supported argument type, mostly the file name without its
    /// extension. Any argument type not listed throws.
    /// </summary>
    private static string GetPresentableName(IArgument argument)
    {
      switch (argument) // no overloads for optimization purpose
      {
        case AttachArgument attachArgument:
          var name = FileSystemPath.Parse(attachArgument.DisplayName);
          // If the display name does not parse to a path, the display name is used as it is.
          return !name.IsEmpty ? name.NameWithoutExtension : attachArgument.DisplayName;
        case MonoArgument monoArgument:
          return Path.GetFileNameWithoutExtension(monoArgument.FileName);
        case StandaloneArgument standaloneArgument:
          return Path.GetFileNameWithoutExtension(standaloneArgument.FileName);
        case UnityArgument unityArgument:
          return Path.GetFileNameWithoutExtension(unityArgument.FileName);
        case CoreClrArgument coreClrArgument:
          return Path.GetFileNameWithoutExtension(coreClrArgument.FileName);
        case WcfHostArgument wcfHostArgument:
          return Path.GetFileNameWithoutExtension(wcfHostArgument.LibraryPath);
        case WindowsServiceArgument windowsServiceArgument:
          return windowsServiceArgument.DisplayServiceName;
        case EverythingArgument _:
          // An empty name makes the caller skip the parenthesised suffix.
          return "";
        case IISArgument _:
          return "IIS";
        case IISExpressArgument expressArgument:
          // A non-default launch type uses the application path's file name; the default launch
          // type uses the site name.
          return expressArgument.LaunchType != default(IISExpressLaunchType) ? Path.GetFileNameWithoutExtension(expressArgument.ApplicationPath) : expressArgument.Site;
        case MetroArgument metroArgument:
          return metroArgument.DisplayName;
        case SilverlightArgument _:
          return "Silverlight";
        default:
          throw new ArgumentOutOfRangeException("argument");
      }
    }
  }
}
