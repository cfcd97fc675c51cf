// Stand-in for the dotTrace profiler host's API (JetBrains.Profiler.Profile, .Host, .Identities, JetBrains.ProfilingInstance):
// a profiling run reports the cores that connect (one per profiled process, with the state of its measuring), their
// alerts and snapshots, and its end, to the viewers that subscribe before it starts; result handlers take these reports
// one by one. The run itself is MeasureProfilingInstance (Core/).
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.Identities;
using JetBrains.Profiler.Profile;
using JetBrains.ProfilingInstance;
using JetBrains.Util;

namespace JetBrains.Interop.WinApi
{
  public enum HResults
  {
    S_OK = 0,
    /// <summary>The runtime cannot hand its start to the profiler (no diagnostic port that it connects to).</summary>
    COR_PRF_RUNTIME_TOO_OLD_FOR_DEFERRAL = unchecked((int) 0x80131387),
  }
}

namespace JetBrains.Profiler.Identities
{
  public sealed class CoreIdentity : IEquatable<CoreIdentity>
  {
    public CoreIdentity(Guid coreGuid, Guid processGuid)
    {
      CoreGuid = coreGuid;
      ProcessGuid = processGuid;
    }

    public Guid CoreGuid { get; }
    public Guid ProcessGuid { get; }

    public string ToLog() => "core " + CoreGuid + " of process " + ProcessGuid;

    public bool Equals(CoreIdentity other) => other != null && CoreGuid == other.CoreGuid && ProcessGuid == other.ProcessGuid;
    public override bool Equals(object obj) => Equals(obj as CoreIdentity);
    public override int GetHashCode() => CoreGuid.GetHashCode() ^ ProcessGuid.GetHashCode();
  }
}

namespace JetBrains.Profiler.Host
{
  public enum InstructionSet { X86, X64, ARM64 }

  public enum RuntimeType { Unknown, CLR, CoreCLR, Silverlight, Mono }

  public sealed class RuntimeInfo
  {
    public RuntimeInfo(RuntimeType type, Version version)
    {
      Type = type;
      Version = version;
    }

    public RuntimeType Type { get; }
    public Version Version { get; }
  }

  public sealed class ProfileeProcessInfo
  {
    public int ProcessId { get; set; }
    public string Executable { get; set; }
    public string CommandLine { get; set; }
    public string UserName { get; set; }
    public InstructionSet InstructionSet { get; set; }
    public RuntimeInfo Runtime { get; set; }
  }
}

namespace JetBrains.Profiler.Profile
{
  public enum MeasureCoreHostProfileStates
  {
    NOT_INITALIZED = 0,
    /// <summary>Connected, not measuring.</summary>
    StateRunning = 1, CORE_READY = StateRunning, Ready = StateRunning,
    StateRunningMeasuring = 2, CAPTURING = StateRunningMeasuring, Measure = StateRunningMeasuring,
    StateRunningToCompleteMeasuring = 3,
    StateRunningToDropMeasuring = 4,
    StateFinishing = 5, SnapshotLoading = StateFinishing,
    StateDisconnected = 6, CORE_ERROR = StateDisconnected, FatalError = StateDisconnected,
    /// <summary>A snapshot was taken and waits to be saved.</summary>
    SnapshotDone = 7,
  }

  /// <summary>How a core can be closed: its process killed, or the profiler detached from it.</summary>
  public enum CoreCloseWay { Kill, Detach }

  public enum StartProgressFinish { StartSession, Progress, FinishSession }

  /// <summary>A step of a core's long operation: writing a snapshot, from its start to its finish.</summary>
  public sealed class OperationEventArgs
  {
    public OperationEventArgs(StartProgressFinish action, double progress)
    {
      Action = action;
      Progress = progress;
    }

    public StartProgressFinish Action { get; }
    public double Progress { get; }
  }

  public enum AlertSeverity { Warning, Error, Fatal, WARNING = Warning }

  public sealed class AlertEventArgs
  {
    public AlertEventArgs(string message, HResults hResult)
    {
      Message = message;
      HResult = hResult;
    }

    public string Message { get; }
    public HResults HResult { get; }
    /// <summary>A failure's code is an error; a success's, a warning.</summary>
    public AlertSeverity Severity => (int) HResult < 0 ? AlertSeverity.Error : AlertSeverity.Warning;
  }

  public sealed class SnapshotDoneEventArgs
  {
    public SnapshotDoneEventArgs(FileSystemPath indexFile) { IndexFile = indexFile; }

    public FileSystemPath IndexFile { get; }
  }

  public sealed class LogDoneEventArgs
  {
    public LogDoneEventArgs(string logSource, FileSystemPath logFile)
    {
      LogSource = logSource;
      LogFile = logFile;
    }

    public string LogSource { get; }
    public FileSystemPath LogFile { get; }
  }


  /// <summary>The profiler core in one profiled process.</summary>
  public interface ICoreHostProfile
  {
    CoreIdentity CoreIdentity { get; }
    ProfileeProcessInfo ProfileeProcessInfo { get; }
    ISignal<OperationEventArgs> Operation { get; }
    ISignal<AlertEventArgs> Alert { get; }
    ISignal<SnapshotDoneEventArgs> SnapshotDone { get; }
  }

  public interface IMeasureCoreHostProfile : ICoreHostProfile
  {
    IProperty<MeasureCoreHostProfileStates> MeasureState { get; }
    bool CanClose(CoreCloseWay way);
    /// <summary>Runs the command after those before it.</summary>
    void Execute(MeasureCoreCommand command);
  }

  /// <summary>What a profiling run reports: its cores while they are connected, the host's alerts, its end.</summary>
  public interface IHostProfileSubscription
  {
    IReadonlyCollectionEvents<ICoreHostProfile> Connections { get; }
    ISignal<AlertEventArgs> HostAlert { get; }
    ISignal<ExitCodeGetter> ProfilingFinished { get; }
    /// <summary>How the cores of the run can be closed.</summary>
    IReadOnlyCollection<CoreCloseWay> SupportedCoreCloseWays { get; }
  }

  /// <summary>The user interface of the profiler host.</summary>
  public interface IHostUI
  {
  }

  public sealed class MessageInfo
  {
    public MessageInfo(AlertEventArgs args)
    {
      Message = args.Message;
      HResult = args.HResult;
    }

    public MessageInfo(AlertEventArgs args, int processId, string executable) : this(args)
    {
      ProcessId = processId;
      Executable = executable;
    }

    public string Message { get; set; }
    public HResults HResult { get; }
    public int ProcessId { get; }
    public string Executable { get; }
    /// <summary>A failure's HRESULT is an error; another is a warning.</summary>
    public AlertSeverity Severity => (int) HResult < 0 ? AlertSeverity.Error : AlertSeverity.Warning;
  }

  /// <summary>Keeps the messages of a profiling run.</summary>
  public interface ILogKeeper
  {
    event Action<MessageInfo> MessageAdded;
    void AddMessage(MessageInfo message);
  }
}

namespace JetBrains.Profiler.Launcher
{
  public sealed class NoHostUI : IHostUI
  {
    public static readonly IHostUI Instance = new NoHostUI();
  }
}

namespace JetBrains.ProfilingInstance
{
  public enum MeasureCoreCommand { TakeTimeline, TakeSnapshot, StartNewSession, EndCurrentSession, StartSamplingService, StopSamplingService, ShowLogForProcess, Detach }

  /// <summary>The exit code of the profiled application, once it has ended.</summary>
  public delegate int? ExitCodeGetter();

  /// <summary>Told of a profiling run before it starts, with the run's lifetime.</summary>
  public interface ICustomProfilingViewer
  {
    void BeforeProfilingStarted(Lifetime profilerLifetime, IHostProfileSubscription hostProfileSubscription);
  }

  public interface IProfilerResultsHandler
  {
    void OnHostAlert(AlertEventArgs args);
    void OnCoreAlert(AlertEventArgs args, int processId, string executable);
    void OnCoreConnected(CoreIdentity coreIdentity, ProfileeProcessInfo profileeProcessInfo);
    void OnLogDone(LogDoneEventArgs args, ProfileeProcessInfo processInfo);
    void OnSnapshotDone(SnapshotDoneEventArgs args, ProfileeProcessInfo processInfo);
    void OnProfilingFinished(ExitCodeGetter exitCodeGetter);
  }

  public interface IMeasureProfilingInstance : IProfilingInstance
  {
    /// <summary>Ends every profiled process.</summary>
    void KillAllCores();
    /// <summary>Tells the handler what the run reports from now on while the lifetime lasts (its end at once if it has ended).</summary>
    void AddProfilerResultsHandler(Lifetime lifetime, IProfilerResultsHandler handler);
  }

  /// <summary>Changes the alerts of a run before the handlers get them.</summary>
  public interface IResultsHandlersModifier
  {
    AlertEventArgs Modify(AlertEventArgs args);
  }

  /// <summary>Gives the alerts of the HRESULTs it knows its own text.</summary>
  public class ResultsHandlersModifierBase : IResultsHandlersModifier
  {
    private readonly Dictionary<HResults, string> myMessages;

    public ResultsHandlersModifierBase(Dictionary<HResults, string> messages) { myMessages = messages; }

    public AlertEventArgs Modify(AlertEventArgs args) =>
      myMessages.TryGetValue(args.HResult, out var message) ? new AlertEventArgs(message, args.HResult) : args;
  }

  /// <summary>Handles what the run reports by the functions given (null for none).</summary>
  public class DelegateResultHandler : IProfilerResultsHandler
  {
    private readonly Action<AlertEventArgs> myOnHostAlert;
    private readonly Action<AlertEventArgs, int, string> myOnCoreAlert;
    private readonly Action<CoreIdentity, ProfileeProcessInfo> myOnCoreConnected;
    private readonly Action<LogDoneEventArgs, ProfileeProcessInfo> myOnLogDone;
    private readonly Action<SnapshotDoneEventArgs, ProfileeProcessInfo> myOnSnapshotDone;
    private readonly Action<ExitCodeGetter> myOnProfilingFinished;

    public DelegateResultHandler(Action<AlertEventArgs> onHostAlert, Action<AlertEventArgs, int, string> onCoreAlert)
      : this(onHostAlert, onCoreAlert, null, null, null, null) { }

    public DelegateResultHandler(Action<AlertEventArgs> onHostAlert, Action<AlertEventArgs, int, string> onCoreAlert,
      Action<CoreIdentity, ProfileeProcessInfo> onCoreConnected, Action<LogDoneEventArgs, ProfileeProcessInfo> onLogDone,
      Action<SnapshotDoneEventArgs, ProfileeProcessInfo> onSnapshotDone, Action<ExitCodeGetter> onProfilingFinished)
    {
      myOnHostAlert = onHostAlert;
      myOnCoreAlert = onCoreAlert;
      myOnCoreConnected = onCoreConnected;
      myOnLogDone = onLogDone;
      myOnSnapshotDone = onSnapshotDone;
      myOnProfilingFinished = onProfilingFinished;
    }

    public void OnHostAlert(AlertEventArgs args) => myOnHostAlert?.Invoke(args);
    public void OnCoreAlert(AlertEventArgs args, int processId, string executable) => myOnCoreAlert?.Invoke(args, processId, executable);
    public void OnCoreConnected(CoreIdentity coreIdentity, ProfileeProcessInfo profileeProcessInfo) => myOnCoreConnected?.Invoke(coreIdentity, profileeProcessInfo);
    public void OnLogDone(LogDoneEventArgs args, ProfileeProcessInfo processInfo) => myOnLogDone?.Invoke(args, processInfo);
    public void OnSnapshotDone(SnapshotDoneEventArgs args, ProfileeProcessInfo processInfo) => myOnSnapshotDone?.Invoke(args, processInfo);
    public void OnProfilingFinished(ExitCodeGetter exitCodeGetter) => myOnProfilingFinished?.Invoke(exitCodeGetter);
  }

  /// <summary>A viewer that hands what the run reports to the handlers added, each for its lifetime, alerts changed by
  /// the modifier.</summary>
  public class ProfilerResultsHandlersCollection : ICustomProfilingViewer
  {
    private readonly IResultsHandlersModifier myModifier;
    private readonly List<IProfilerResultsHandler> myHandlers = new List<IProfilerResultsHandler>();

    public ProfilerResultsHandlersCollection(Application.Threading.IThreading threading, IResultsHandlersModifier modifier)
    {
      myModifier = modifier;
    }

    public void AddProfilerResultsHandler(Lifetime lifetime, IProfilerResultsHandler handler)
    {
      lock (myHandlers) myHandlers.Add(handler);
      lifetime.OnTermination(() => { lock (myHandlers) myHandlers.Remove(handler); });
    }

    public void BeforeProfilingStarted(Lifetime profilerLifetime, IHostProfileSubscription subscription)
    {
      subscription.HostAlert.Advise(profilerLifetime, args => ForEach(handler => handler.OnHostAlert(myModifier.Modify(args))));
      subscription.Connections.ForEachItem(profilerLifetime, (coreLifetime, core) =>
      {
        var info = core.ProfileeProcessInfo;
        ForEach(handler => handler.OnCoreConnected(core.CoreIdentity, info));
        core.Alert.Advise(coreLifetime, args => ForEach(handler => handler.OnCoreAlert(myModifier.Modify(args), info.ProcessId, info.Executable)));
        core.SnapshotDone.Advise(coreLifetime, args => ForEach(handler => handler.OnSnapshotDone(args, info)));
      });
      subscription.ProfilingFinished.Advise(profilerLifetime, getter => ForEach(handler => handler.OnProfilingFinished(getter)));
    }

    private void ForEach(Action<IProfilerResultsHandler> action)
    {
      IProfilerResultsHandler[] handlers;
      lock (myHandlers) handlers = myHandlers.ToArray();
      foreach (var handler in handlers) action(handler);
    }
  }
}

namespace JetBrains.Profiler.Configuration
{
  /// <summary>The hosts that profile: this machine, or a remote agent. Only this machine profiles here.</summary>
  public interface IHostManager
  {
  }

  [ShellComponent]
  public class HostManager : IHostManager
  {
  }
}

namespace JetBrains.Profiler.Host
{
  using JetBrains.Profiler.Configuration;

  /// <summary>A Windows Store package installed on the host, with its applications.</summary>
  public sealed class PackageInfo
  {
    public string FullName { get; set; }
    public ApplicationInfo[] Applications { get; set; }

    public sealed class ApplicationInfo
    {
      public string AppUserModelId { get; set; }
    }
  }

  public sealed class UserInfo
  {
    public UserInfo(string name) { Name = name; }

    public string Name { get; }
  }

  /// <summary>A process of the host that the profiler can attach to, with the runtimes it runs.</summary>
  public sealed class ProcessInfo
  {
    public int ProcessId { get; set; }
    public string ProcessName { get; set; }
    public string CommandLine { get; set; }
    public RuntimeInfo[] Runtimes { get; set; }
    public UserInfo UserInfo { get; set; }
  }

  /// <summary>The machine that profiles.</summary>
  public interface IHost
  {
    IEnumerable<ProcessInfo> GetProcessesToAttach();
  }

  /// <summary>The machine that profiles, as its host parameters name it.</summary>
  public sealed class ProfilerHost : IHost
  {
    /// <summary>The Windows Store packages: none off Windows, and not listed here on Windows either.</summary>
    public PackageInfo[] GetMetroPackages() => new PackageInfo[0];

    /// <summary>The .NET processes that take a profiler: those whose runtime listens on a diagnostic port (a socket in the
    /// temporary folder off Windows, a named pipe on Windows), with the runtime's version (from the libraries it loaded).</summary>
    public IEnumerable<ProcessInfo> GetProcessesToAttach()
    {
      var ports = JetBrains.Util.PlatformUtil.IsRunningUnderWindows
        ? System.IO.Directory.GetFiles(@"\\.\pipe\").Select(System.IO.Path.GetFileName).Where(name => name.StartsWith("dotnet-diagnostic-"))
        : System.IO.Directory.GetFiles(System.IO.Path.GetTempPath(), "dotnet-diagnostic-*-socket").Select(System.IO.Path.GetFileName);
      var ids = ports.Select(name => int.TryParse(name.Split('-')[2], out var id) ? id : 0).Where(id => id > 0).Distinct();
      foreach (var id in ids)
      {
        System.Diagnostics.Process process;
        try
        {
          process = System.Diagnostics.Process.GetProcessById(id);
        }
        catch (ArgumentException)
        {
          continue;
        }
        yield return new ProcessInfo
        {
          ProcessId = id,
          ProcessName = process.ProcessName,
          CommandLine = CommandLine(id) ?? process.ProcessName,
          Runtimes = new[] { new RuntimeInfo(RuntimeType.CoreCLR, RuntimeVersion(id) ?? new Version(0, 0)) },
          UserInfo = new UserInfo(Environment.UserName),
        };
      }
    }

    private static string CommandLine(int id)
    {
      var path = $"/proc/{id}/cmdline";
      return System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path).Replace('\0', ' ').TrimEnd() : null;
    }

    /// <summary>The version of the Microsoft.NETCore.App folder the process loaded its runtime from.</summary>
    private static Version RuntimeVersion(int id)
    {
      var path = $"/proc/{id}/maps";
      if (!System.IO.File.Exists(path)) return null;
      var match = System.Linq.Enumerable.Select(System.IO.File.ReadLines(path),
          line => System.Text.RegularExpressions.Regex.Match(line, @"Microsoft\.NETCore\.App/(\d+\.\d+\.\d+)[^/]*/"))
        .FirstOrDefault(m => m.Success);
      return match != null ? Version.Parse(match.Groups[1].Value) : null;
    }
  }

  public static class HostUtil
  {
    public static ProfilerHost CreateHost(IHostParameters parameters, Lifetime lifetime, IHostManager hostManager) => new ProfilerHost();
  }
}
