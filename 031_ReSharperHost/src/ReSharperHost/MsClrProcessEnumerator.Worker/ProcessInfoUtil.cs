/*
 * Builds an RdProcessInfoBase for a running process, choosing a Windows, macOS or Linux path by
 * the runtime platform; it returns null on other platforms or when any exception escapes.
 * Whole-system data is cached in an IUserDataHolder that InitUserDataHolder creates and callers
 * pass to every GetProcessInfo call. That data is a pid-to-command-line map (from WMI on Windows,
 * from ps on macOS) and, on Windows, the pids that own dotnet-diagnostic named pipes. On Windows
 * the process is opened to read its bitness, loaded desktop CLR versions and owner, with CoreCLR
 * and UWP heuristics as fallbacks. Linux and macOS report only whether a generic CoreCLR runtime
 * is likely.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Interop.WinApi;
using JetBrains.Lifetimes;
using JetBrains.Platform.DebuggerAgent.Model;
using JetBrains.Util;
using JetBrains.Util.Logging;
using JetBrains.Util.NamedPipes;
// reSharper disable VariableHidesOuterVariable

namespace JetBrains.ReSharperAutomationTools.ReSharperHost.MsClrProcessEnumerator.Worker
{
  public static class ProcessInfoUtil
  {
    public static readonly ILogger Log = Logger.GetLogger(typeof(ProcessInfoUtil));
    
    /// <summary>
    /// The comparison ignores case under the invariant culture, so "DOTNET.EXE" matches as well.
    /// </summary>
    private static readonly HashSet<string> DotnetExeNames = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase) {@"dotnet", @"dotnet.exe"};
    
    /// <summary>
    /// Keys for the caches kept in the user data holder; each is filled once per holder by
    /// GetOrCreateDataNoLock.
    /// </summary>
    private static readonly Key<Dictionary<int, string>> ProcessToCmdKey = new Key<Dictionary<int, string>>("ProcessToCmdKey");
    private static readonly Key<HashSet<int>> PossibleDotNetProcessIdsKey = new Key<HashSet<int>>(nameof(PossibleDotNetProcessIdsKey));

    
    /// <summary>
    /// Used only on macOS. It writes the executable path of pid into the buffer and returns the
    /// byte count; the caller treats a value of 0 or less as failure.
    /// </summary>
    [DllImport("libproc", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern unsafe int proc_pidpath(int pid, byte* buffer, uint bufferSize);

    /// <summary>
    /// Fills the caches eagerly, so later GetProcessInfo calls with this holder reuse the same
    /// snapshot. On Linux nothing is cached because /proc is read per process, and on other
    /// platforms the holder stays empty.
    /// </summary>
    public static IUserDataHolder InitUserDataHolder()
    {
      var userDataHolder = new UserDataHolder();
      switch (PlatformUtil.RuntimePlatform)
      {
        case PlatformUtil.Platform.Windows:
          userDataHolder.GetOrCreateDataNoLock(PossibleDotNetProcessIdsKey, GetDotNetProcessesFromDiagnosticPipes_Windows);
          userDataHolder.GetOrCreateDataNoLock(ProcessToCmdKey, GetCmdLineForAllProcesses_Windows);
          break;

        case PlatformUtil.Platform.MacOsX:
          userDataHolder.GetOrCreateDataNoLock(ProcessToCmdKey, GetCmdLineForAllProcesses_MacOs);
          break;
      }

      return userDataHolder;
    }

    /// <summary>
    /// The catch-all turns any failure for one process into a logged warning and a null result, so
    /// nothing is thrown to the caller.
    /// </summary>
    [CanBeNull]
    public static RdProcessInfoBase GetProcessInfo(System.Diagnostics.Process process, IUserDataHolder userDataHolder, Func<int, List<string>> alternativeRuntimesEnumerator)
    {
      try
      {
        switch (PlatformUtil.RuntimePlatform)
        {
          case PlatformUtil.Platform.Windows:
            return GetWindowsProcessInfo(process, userDataHolder, alternativeRuntimesEnumerator);
          case PlatformUtil.Platform.MacOsX:
            return GetMacOsProcessInfo(process, userDataHolder);
          case PlatformUtil.Platform.Linux:
            return GetLinuxProcessInfo(process);
          default:
            return null;
        }
      }
      catch (Exception e)
      {
        Log.Warn(e, ExceptionOrigin.CompilerAndRuntime, $"Failed to get information of {process.Id}");
        return null;
      }
    }

    /// <summary>
    /// The name check runs first; getProcessPath is called only when the process name is not dotnet
    /// or dotnet.exe.
    /// </summary>
    private static bool IsGenericCoreClrProcess(System.Diagnostics.Process process, Func<System.Diagnostics.Process, string> getProcessPath)
    {
      using var cookie = Log.StopwatchCookie("IsGenericCoreClrProcess");

      return DotnetExeNames.Contains(process.ProcessName) || IsSelfContainedCoreClrProcess(getProcessPath(process));
    }

    private static bool IsAssemblyExtension(FileSystemPath executablePath)
    {
      // The extension is lowercased first, so "App.DLL" counts as an assembly.
      var extension = executablePath.ExtensionNoDot.ToLowerInvariant();
      return extension == "dll" || extension == "exe";
    }

    /// <summary>
    /// An empty or unparsable path gives false. Any exception also gives false, so an unreadable
    /// location is treated as not self-contained.
    /// </summary>
    private static bool IsSelfContainedCoreClrProcess(string processFileName)
    {
      try
      {
        var exePath = FileSystemPath.TryParse(processFileName);
        if (exePath.IsEmpty) return false;
        
        // For an assembly the extension is replaced, so "C:\app\MyApp.exe" gives
        // "C:\app\MyApp.deps.json". Otherwise the suffix is appended, so "/opt/app/MyApp" gives
        // "/opt/app/MyApp.deps.json".
        var jsonDepsPath = IsAssemblyExtension(exePath) ? 
          exePath.ChangeExtension("deps.json") : 
          exePath.AddSuffix(".deps.json");
        var coreclrPath = exePath.Parent / "coreclr.dll";
        
        // Either a deps.json next to the executable or a coreclr.dll in its folder is enough.
        return jsonDepsPath.IsValidAndExistFile() || coreclrPath.IsValidAndExistFile();
      }
      catch (Exception e)
      {
        Log.Trace(e, $"Failed to check if with path {processFileName} is self contained .net core");
        return false;
      }
    }

    /// <summary>
    /// No cache is involved on Linux: the command line and executable path are read from /proc for
    /// this process alone.
    /// </summary>
    public static RdProcessInfoBase GetLinuxProcessInfo(System.Diagnostics.Process process)
    {
      var cmdLine = GetProcessCommandLine_Linux(process);
      var runtimes = new List<ProcessRuntimeInformation>();
      var isCoreClrRuntimeProcess = IsGenericCoreClrProcess(process, GetProcessPath_Linux);
      if (isCoreClrRuntimeProcess) runtimes.Add(new GenericCoreClrRuntime());
      return new GenericProcessInfo(cmdLine, runtimes, process.Id, process.ProcessName);
    }
    
    private static string GetProcessPath_Linux(System.Diagnostics.Process process)
    {
      try
      {
        var memoryMaps = File.ReadAllLines($"/proc/{process.Id}/maps");
        if (memoryMaps.IsEmpty()) return string.Empty;

        // The last space-separated field of the first mapping is taken as the path. For example,
        // "00400000-0040b000 r-xp 00000000 08:01 1234   /usr/bin/cat" gives "/usr/bin/cat".
        var splitted = memoryMaps[0].Split(' ');
        if (splitted.IsEmpty()) return string.Empty;
        
        return splitted.Last();
      }
      catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
      {
        Log.Warn(e, $"Failed to get memory maps of process {process}");
        return string.Empty;
      }
    }

    private static string GetProcessCommandLine_Linux(System.Diagnostics.Process process)
    {
      try
      {
        var cmdLine = File.ReadAllText($"/proc/{process.Id}/cmdline");
        // /proc cmdline separates arguments with NUL characters. For example, "dotnet\0app.dll\0"
        // becomes "dotnet app.dll ", keeping the trailing space.
        return cmdLine.Replace('\0', ' ');
      }
      catch (IOException e)
      {
        Log.Warn(e, $"Failed to get command line of process {process}");
        return string.Empty;
      }
    }

    public static RdProcessInfoBase GetMacOsProcessInfo(System.Diagnostics.Process process, IUserDataHolder userDataHolder)
    {
      // A pid missing from the cached map leaves cmdLine null, which is reported as "".
      userDataHolder.GetOrCreateDataNoLock(ProcessToCmdKey, GetCmdLineForAllProcesses_MacOs).TryGetValue(process.Id, out string cmdLine);
      var runtimes = new List<ProcessRuntimeInformation>();
      var isCoreClrRuntimeProcess = IsGenericCoreClrProcess(process, GetProcessPath_MacOs);
      if (isCoreClrRuntimeProcess) runtimes.Add(new GenericCoreClrRuntime());
      return new GenericProcessInfo(cmdLine ?? "", runtimes, process.Id, process.ProcessName);
    }

    private static unsafe string GetProcessPath_MacOs(System.Diagnostics.Process process)
    {
      var pid = process.Id;
      if (pid < 0)
        throw new ArgumentOutOfRangeException(nameof(pid));

      // A 4 KiB buffer is allocated on the stack; proc_pidpath is told this size so it cannot
      // write past it.
      const int PROC_PIDPATHINFO_MAXSIZE = 1024 * 4;
      var buf = stackalloc byte[PROC_PIDPATHINFO_MAXSIZE];
      var ret = proc_pidpath(pid, buf, PROC_PIDPATHINFO_MAXSIZE);

      if (ret > 0)
        return Encoding.UTF8.GetString(buf, ret);
      
      // The parameterless Win32Exception takes the last error recorded for the P/Invoke call,
      // which SetLastError on the import makes available.
      Log.Warn(new Win32Exception(), ExceptionOrigin.CompilerAndRuntime, $"Failed to get process path from process {process}");
      return string.Empty;
    }

    /// <summary>
    /// Runs /bin/ps once with a one-second timeout and collects stdout and stderr chunks, appending
    /// a newline after each. The output is then parsed into a pid-to-arguments map.
    /// </summary>
    private static Dictionary<int, string> GetCmdLineForAllProcesses_MacOs()
    {
      using var cookie = Log.StopwatchCookie("GetCmdLineForAllProcesses_MacOs");
      try
      {
        var builder = new StringBuilder();

        var startInfo =
          new JetBrains.Util.InvokeChildProcess.StartInfo(
            FileSystemPath.CreateByCanonicalPath(Path.GetFullPath("/bin/ps")))
            {
              Arguments = new CommandLineBuilderJet().AppendParameterWithQuoting("ax").AppendParameterWithQuoting($"-o pid,args"),
              Timeout = TimeSpan.FromSeconds(1d),
              Pipe = JetBrains.Util.InvokeChildProcess.PipeStreams.Custom(delegate(string chunk, bool stdout, ILogger logger)
                                                                          { builder.Append(chunk + "\n"); }),
            };

        // Blocks until ps exits or the timeout ends; the output gathered up to that point is
        // parsed.
        JetBrains.Util.InvokeChildProcess.InvokeCore(Lifetime.Eternal, startInfo).Wait();

        var lines = builder.ToString().SplitByNewLine();
        var result = new Dictionary<int, string>();
        
        // Index 0 is the header line, so it is skipped. Each line is trimmed and split on single
        // spaces, and the first token is parsed as the pid. For example, "  412 /usr/bin/foo
        // --bar" maps 412 to "/usr/bin/foo --bar".
        for (var i = 1; i < lines.Length; i++)
        {
          var splittedLine = lines[i].Trim().Split(' ');
          if (!splittedLine.IsEmpty() && int.TryParse(splittedLine[0], out var pid))
          {
            var cmds = string.Join(" ", splittedLine.Skip(1));
            result[pid] = cmds;
          }         
        }

        return result;
      }
      catch (Exception e)
      {
        // On any failure an empty map is returned, so every process is then reported with an empty
        // command line.
        Log.Warn(e, ExceptionOrigin.CompilerAndRuntime, $"Failed to get command line of processes");
        return new Dictionary<int, string>();
      }
    }

    public static RdProcessInfoBase GetWindowsProcessInfo(System.Diagnostics.Process process, IUserDataHolder userDataHolder, Func<int, List<string>> alternativeRuntimesEnumerator)
    {
      // Both caches are created here on first use if InitUserDataHolder did not fill them. A pid
      // found in the diagnostic-pipe set is marked as a possible .NET process.
      var possibleDotnetPIDs = userDataHolder.GetOrCreateDataNoLock(PossibleDotNetProcessIdsKey, GetDotNetProcessesFromDiagnosticPipes_Windows);
      userDataHolder.GetOrCreateDataNoLock(ProcessToCmdKey, GetCmdLineForAllProcesses_Windows).TryGetValue(process.Id, out string cmdLine);
      
      var isPossibleDotnetProcess = possibleDotnetPIDs.Contains(process.Id);
      return DoGetWindowsProcessInfo(process, cmdLine, isPossibleDotnetProcess, alternativeRuntimesEnumerator);
    }

    /// <summary>
    /// Opens the process with limited rights. If that fails, an InaccessibleProcessInfo with only
    /// the pid and name is returned. Otherwise the method works out bitness, CLR runtimes, fallback
    /// CoreCLR or UWP detection and the owner. The handle is closed in finally on every path.
    /// </summary>
    private static unsafe RdProcessInfoBase DoGetWindowsProcessInfo(System.Diagnostics.Process process, string commandLine, bool isDotNetProcess, Func<int, List<string>> alternativeRuntimesEnumerator)
    {
      var platform = PlatformKind.Unknown;
      var pid = process.Id;
      void* processHandle = null;
      try
      {
        // SYNCHRONIZE | QUERY_INFORMATION | DUP_HANDLE | VM_READ
        processHandle = Kernel32Dll.OpenProcess(0x00100450u,
          0, (uint) pid);

        List<ProcessRuntimeInformation> runtimeInformation = new List<ProcessRuntimeInformation>();

        if (processHandle != null)
        {
          try
          {
            // If the bitness check throws, platform stays Unknown and CLR enumeration is skipped
            // below.
            platform = ProcessUtil.Is64BitProcess(processHandle) ? PlatformKind.X64 : PlatformKind.X86;
          }
          catch (Exception)
          {
            Log.Trace($"Can't detect platform of process {pid}");
          }


          // && binds tighter than ||, so this reads as (x64 target and 64-bit worker) or (x86
          // target and 32-bit worker). Only a target whose bitness matches this worker is
          // inspected directly; an x64 worker with an x86 target goes to the alternative
          // enumerator.
          if (platform == PlatformKind.X64 && Environment.Is64BitProcess || platform == PlatformKind.X86 && !Environment.Is64BitProcess)
          {
            try
            {
              var loadedClrVersions = CorDebugFactory.GetProcessLoadedRuntimeVersions(processHandle, (uint) pid);
              runtimeInformation.AddRange(loadedClrVersions.Select(version => new DesktopClrRuntime(version)));
            }
            catch (Exception)
            {
              Log.Trace($"Can't detect runtimes of process {pid}");
            }
          }
          else if (platform != PlatformKind.Unknown)
          {
            try
            {
              // The caller-supplied function receives the pid and returns version strings; each
              // one is wrapped as a DesktopClrRuntime.
              var clrVersions = alternativeRuntimesEnumerator(pid);
              runtimeInformation.AddRange(clrVersions.Select(version => new DesktopClrRuntime(version)));
            }
            catch (Exception e)
            {
              Log.Warn(e, ExceptionOrigin.CompilerAndRuntime, $"Can't detect runtimes of process {pid} via alternative enumerator");
            }
          }
          else
          {
            Log.Verbose("Ignoring CLRs enumeration for process with unknown platform kind");
          }

          // The fallbacks apply only when no desktop CLR was found, and they are tried in order:
          // diagnostic pipe, then dotnet name or self-contained layout, then UWP. The path lambda
          // ignores its argument and reads the main module through the already open handle.
          if (runtimeInformation.Count == 0)
          {
            if (isDotNetProcess) runtimeInformation.Add(new GenericCoreClrRuntime());
            else if (IsGenericCoreClrProcess(process, p => ProcessEx.TryGetMainModuleName(processHandle))) runtimeInformation.Add(new GenericCoreClrRuntime());
            else if (IsUWPApp(process, commandLine)) runtimeInformation.Add(new UwpCoreClrRuntime());
          }

          // Get the owner of the process
          var userName = GetProcessUser(processHandle);
          // Runs only while the handle is open; it is closed in finally after this object is
          // built.
          return new WindowsProcessInfo(process.MainWindowTitle, userName, platform, commandLine, runtimeInformation, pid, process.ProcessName);
        }
        return new InaccessibleProcessInfo(pid, process.ProcessName);
      }
      finally
      {
        if (processHandle != null)
        {
          Kernel32Dll.CloseHandle(processHandle);
        }
      }
    }

    /// <summary>
    /// Detection rests only on the "-ServerName:" substring in the command line; a null command
    /// line gives false.
    /// </summary>
    private static bool IsUWPApp(System.Diagnostics.Process process, string commandLine)
    {
      return commandLine != null && commandLine.Contains("-ServerName:");
    }

    private static unsafe string GetProcessUser(void* hProcess)
    {
      const uint TOKEN_QUERY = 8;
      void* hProcToken = null;
      try
      {
        Advapi32Dll.OpenProcessToken(hProcess, TOKEN_QUERY, &hProcToken);

        var identity = new WindowsIdentity((IntPtr) hProcToken);
        return identity.Name;
      }
      catch (Exception e)
      {
        Log.Trace(e, "Failed to get the user of process");
        return "";
      }
      finally
      {
        // The token handle is closed even when the WindowsIdentity constructor throws.
        if (hProcToken != null)
          Kernel32Dll.CloseHandle(hProcToken);
      }
    }

    /// <summary>
    /// Collects pids from named pipes matching "dotnet-diagnostic-*". Each name is split on '-'
    /// into at most three parts, and the third part must be plain digits (NumberStyles.None).
    /// "dotnet-diagnostic-1234" yields 1234, while any further hyphenated suffix makes the parse
    /// fail and the pipe is skipped.
    /// </summary>
    private static HashSet<int> GetDotNetProcessesFromDiagnosticPipes_Windows()
    {
      return Log.DoCalculation("GetDotNetProcessesFromDiagnosticPipes", () =>
      {
        try
        {
          var result = new HashSet<int>();
          var pipes = NamedPipeUtils.GetNamedPipeNames("dotnet-diagnostic-*");
          foreach (var pipeName in pipes)
          {
            var splitted = pipeName.Split(new[] {'-'}, 3);
            if (splitted.Length >= 3 && int.TryParse(splitted[2], NumberStyles.None, CultureInfo.InvariantCulture, out var pid))
              result.Add(pid);
          }

          // The count logged is of pipes found, not of pids parsed.
          Log.Info($"{pipes.Count} diagnostic pipes found");
          return result;
        }
        catch (Exception e)
        {
          // On failure an empty set is returned, so no process is marked as a possible .NET
          // process.
          Log.Error(e, "Couldn't collect possible .NET processes from diagnostic pipes");
          return new HashSet<int>();
        }
      });
    }
    
    /// <summary>
    /// Queries WMI Win32_Process for every process's id and command line. A row that fails to
    /// convert is logged and skipped, and a repeated pid overwrites the earlier entry.
    /// </summary>
    public static Dictionary<int, string> GetCmdLineForAllProcesses_Windows()
    {
      var result = new Dictionary<int, string>();
      using (var searcher = new ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process")) {
        using (var collection = searcher.Get()) {
          foreach(var managementBaseObject in collection.Cast<ManagementBaseObject>())
          {
            try
            {
              // The WMI ProcessId arrives boxed as uint, so it is unboxed as uint before the
              // conversion to int.
              var pid = (int)(uint)managementBaseObject["ProcessId"];
              // CommandLine may be null; it is stored as null and later treated as "no command
              // line" by callers.
              var commandLine = (string)managementBaseObject["CommandLine"];
              result[pid] = commandLine;
            }
            catch (Exception e)
            {
               Log.Warn(e, $"Failed to get command lines via WMI");
            }
          }
        }
      }

      return result;
    }
  }
}
