/*
 * Builds a list of executable paths the first time FullPaths is read, then reuses it. The list
 * holds the calling module, named helper executables located in the same folder, and the full
 * paths of the executables known to OpenSnapshotUtil. The second set of helper names is added only
 * when the product configuration is not in internal mode.
 */
using JetBrains.Application;
using JetBrains.Application.Environment.Helpers;
using JetBrains.Application.Environment.RunsProducts;
using JetBrains.Common.Util.Interop;
using JetBrains.Common.Util.Shell.Viewers;
using JetBrains.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Interop.WinApi;

namespace JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions
{
  [ShellComponent]
  public class ListOfFilesToPreventConnecting
  {
    /// <summary>
    /// Lazy defers the work until FullPaths is first enumerated; every later read returns the same
    /// list.
    /// </summary>
    private readonly Lazy<List<string>> myLazyFullPaths;

    /// <summary>
    /// Names added whenever the caller's folder is known, regardless of mode.
    /// </summary>
    private static readonly HashSet<string> ourFilteredProcesses = new HashSet<string>(
      new[]
      {
        "JetBrains.velriRoWorkspaceHost.exe"
      }
    );

    private static readonly HashSet<string> ourInternalOnlyFilteredProcesses = new HashSet<string>(
      new[]
      {
        "JetBrains.Common.ExternalStorage.exe",
        "JetBrains.Common.ExternalStorage.x86.exe"
      }
    );

    public IEnumerable<string> FullPaths => myLazyFullPaths.Value;

    public ListOfFilesToPreventConnecting(OpenSnapshotUtil openSnapshotUtil, ProductConfigurations configs)
    {
      myLazyFullPaths = new Lazy<List<string>>(() =>
      {

        var isReSharperAsShell = !configs.IsInternalMode();
        var list = new List<string>();

        var executingFile = OsHelpers.GetCallerModuleName();

        // When the caller module name is null or empty no folder can be derived, so neither helper
        // set is added and only OpenSnapshotUtil's executables remain.
        if (!string.IsNullOrEmpty(executingFile))
        {
          list.Add(executingFile);

          var folder = FileSystemPath.TryParse(executingFile).Directory;

          AddExecutables2List(list, folder, ourFilteredProcesses);
          if (isReSharperAsShell)
          {
            AddExecutables2List(list, folder, ourInternalOnlyFilteredProcesses);
          }
        }

        list.AddRange(openSnapshotUtil.Executables.Select(exec => exec.FullPath));

        return list;
      });
    }

    /// <summary>
    /// Appends the folder combined with each name, for example folder C:\X and name A.exe give
    /// C:\X\A.exe; HashSet enumeration order is not guaranteed, so neither is the order of these
    /// entries.
    /// </summary>
    static void AddExecutables2List(List<string> files, FileSystemPath folder, HashSet<string> processes)
    {
      foreach (var process in processes)
      {
        files.Add(folder.Combine(process).ToString());
      }
    }
  }
}
