// Stand-in for the dotTrace profiler's launcher and core (JetBrains.ProfilingInstance.MeasureProfilingInstance): a run
// starts the configured application (a .dll through `dotnet`) with the runtime told to wait on a diagnostic port for the
// profiler, or attaches to a running process; its core connects over EventPipe and, while it collects (from the start,
// unless the configuration leaves that to commands), samples the threads' stacks (the runtime's sample profiler) and the
// modules loaded. The core's commands start and end collecting, take a snapshot of what was collected since the last
// one, and detach (the process runs on, unprofiled); when the process ends, what was collected since the last snapshot
// is written as a snapshot. It reports the core's connection, measuring states, alerts, the snapshots and the end of the
// run to the viewers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Application.Progress;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.Identities;
using JetBrains.Profiler.Profile;
using JetBrains.ProfilingInstance;
using JetBrains.Profiler.Snapshot;
using JetBrains.Profiler.Windows.Argument;
using JetBrains.Profiler.Windows.Info;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Microsoft.Diagnostics.NETCore.Client;
using Microsoft.Diagnostics.Tracing.Etlx;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Clr;

namespace JetBrains.ProfilingInstance
{
  public class MeasureProfilingInstance : IMeasureProfilingInstance
  {
    private static readonly ILogger ourLogger = Logger.GetLogger<MeasureProfilingInstance>();

    private readonly ProfileConfiguration myConfig;
    private readonly FileSystemPath mySnapshotsFolder;
    private readonly LifetimeDefinition myLifetime = new LifetimeDefinition();
    private readonly Subscription mySubscription = new Subscription();
    private readonly ProfilerResultsHandlersCollection myHandlers;
    private readonly IThreading myThreading;
    private ExitCodeGetter myFinished;
    private Process myProcess;

    /// <param name="snapshotsFolder">where the core writes its snapshots; null for the temporary folder</param>
    public MeasureProfilingInstance(ProfileConfiguration config, bool isAttach, IHostManager hostManager, IHostUI hostUI,
      IThreading threading, IProgressIndicator progressor, string snapshotsFolder, IResultsHandlersModifier modifier,
      ICustomProfilingViewer[] customProfilingViewers)
    {
      myConfig = config;
      myThreading = threading;
      mySnapshotsFolder = FileSystemPath.Parse(snapshotsFolder ?? Path.GetTempPath());
      myHandlers = new ProfilerResultsHandlersCollection(threading, modifier);
      myHandlers.BeforeProfilingStarted(myLifetime.Lifetime, mySubscription);
      foreach (var viewer in customProfilingViewers)
        viewer.BeforeProfilingStarted(myLifetime.Lifetime, mySubscription);
      Task.Run(() => Run(isAttach));
    }

    public int? ProcessId => myProcess?.Id;

    public void KillAllCores()
    {
      var process = myProcess;
      if (process != null) Logger.Catch(() => process.Kill(true));
    }

    public void AddProfilerResultsHandler(Lifetime lifetime, IProfilerResultsHandler handler)
    {
      ExitCodeGetter finished;
      lock (myHandlers)
      {
        finished = myFinished;
        if (finished == null) myHandlers.AddProfilerResultsHandler(lifetime, handler);
      }
      if (finished != null) handler.OnProfilingFinished(finished);
    }

    private void Run(bool isAttach)
    {
      int? exitCode = null;
      try
      {
        exitCode = isAttach ? Attach((AttachArgument) myConfig.Argument) : Launch((StartArgument) myConfig.Argument);
      }
      catch (Exception e)
      {
        ourLogger.Warn(e, "Profiling failed");
        mySubscription.HostAlert.Fire(new AlertEventArgs(e.Message, (HResults) e.HResult));
      }
      finally
      {
        ExitCodeGetter finished = () => exitCode;
        lock (myHandlers) myFinished = finished;
        // on the main thread, after what the cores' events queued there (their snapshots' processing)
        myThreading.ExecuteOrQueue("ProfilingFinished", () =>
        {
          mySubscription.ProfilingFinished.Fire(finished);
          myLifetime.Terminate();
        });
      }
    }

    private int? Launch(StartArgument argument)
    {
      var port = Path.Combine(Path.GetTempPath(), "dotTrace-" + Guid.NewGuid().ToString("N").Substring(0, 12));
      // a .dll runs through dotnet; one that is not there is started itself, and fails as a missing program does
      var isDll = argument.FileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) && File.Exists(argument.FileName);
      var startInfo = new ProcessStartInfo(isDll ? (argument as CoreClrArgument)?.DotNetExecutable ?? "dotnet" : argument.FileName,
        isDll ? $"\"{argument.FileName}\" {argument.Arguments}" : argument.Arguments ?? "")
      {
        UseShellExecute = false,
        WorkingDirectory = string.IsNullOrEmpty(argument.WorkingDirectory) ? Path.GetDirectoryName(Path.GetFullPath(argument.FileName)) : argument.WorkingDirectory,
      };
      foreach (var variable in myConfig.CoreOptions?.AdditionalEnvironmentVariables ?? new JetBrains.Profiler.Windows.Options.KeyValueItem[0])
        startInfo.Environment[variable.Key] = variable.Value;
      // the runtime connects to the profiler's port at its start and waits there until the profiler resumes it
      startInfo.Environment["DOTNET_DiagnosticPorts"] = port;
      var connecting = new CancellationTokenSource();
      {
        var connector = DiagnosticsClientConnector.FromDiagnosticPort(port + ",listen", connecting.Token);
        var process = myProcess = Process.Start(startInfo);
        process.EnableRaisingEvents = true;
        process.Exited += (_, __) => connecting.CancelAfter(TimeSpan.FromSeconds(1));
        DiagnosticsClientConnector client = null;
        try
        {
          client = connector.GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
        }
        if (client?.Instance == null)
        {
          mySubscription.HostAlert.Fire(new AlertEventArgs($"The runtime of {argument.FileName} (pid {process.Id}) did not connect to the profiler",
            HResults.COR_PRF_RUNTIME_TOO_OLD_FOR_DEFERRAL));
          process.WaitForExit();
          return process.ExitCode;
        }
        var executable = Path.GetFullPath(argument.FileName);
        Measure(client.Instance, process, executable, $"{executable} {argument.Arguments}".TrimEnd(), resume: true);
        client.DisposeAsync().AsTask().Wait();
        process.WaitForExit();
        return process.ExitCode;
      }
    }

    private int? Attach(AttachArgument argument)
    {
      var process = myProcess = Process.GetProcessById(argument.ProcessId);
      var executable = process.MainModule?.FileName ?? argument.DisplayName;
      // the program of `dotnet X.dll` is the .dll its command line (Linux's /proc) names: its main module is the dotnet host
      var cmdline = $"/proc/{process.Id}/cmdline";
      var arguments = File.Exists(cmdline) ? File.ReadAllText(cmdline).TrimEnd('\0').Split('\0') : new[] { executable };
      var dll = Path.GetFileNameWithoutExtension(executable) == "dotnet" ? arguments.Skip(1).FirstOrDefault(a => a.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) : null;
      if (dll != null) executable = Path.GetFullPath(dll, new DirectoryInfo($"/proc/{process.Id}/cwd").LinkTarget ?? "/");
      Measure(new DiagnosticsClient(argument.ProcessId), process, executable, string.Join(" ", arguments), resume: false);
      // the exit code of a process not started here is not told
      return null;
    }

    /// <summary>Connects the core, which collects and runs its commands until the process ends (then snapshots what it
    /// collected since the last snapshot) or it detaches, and disconnects it.</summary>
    private void Measure(DiagnosticsClient client, Process process, string executable, string commandLine, bool resume)
    {
      var core = new Core(this, client, process.Id, executable, commandLine);
      var collect = !(myConfig.Info is PerformanceInfo performance && !performance.StartImmediately ||
                      myConfig.Info is TimelineInfo timeline && !timeline.StartImmediately);
      if (collect) core.StartCollecting();
      if (resume) client.ResumeRuntime();
      mySubscription.Connections.Add(core);
      core.MeasureState.Value = collect ? MeasureCoreHostProfileStates.StateRunningMeasuring : MeasureCoreHostProfileStates.StateRunning;
      Task.WaitAny(process.WaitForExitAsync(), core.Detached.Task);
      core.Run(core.Finish).Wait();
      mySubscription.Connections.Remove(core);
    }

    /// <summary>The call stacks sampled and the modules loaded, read from the traces, with the run.</summary>
    private void WriteSnapshot(IEnumerable<string> traces, FileSystemPath indexFile, ProfileeProcessInfo info, DateTime startTime)
    {
      var stacks = new Dictionary<(int Thread, string Frames), int>();
      var modules = new Dictionary<string, HashSet<string>>();
      foreach (var nettrace in traces)
        using (var log = new TraceLog(TraceLog.CreateFromEventPipeDataFile(nettrace, nettrace + ".etlx")))
        {
          // TraceEvent lower-cases the path of a module it first meets through a load event: the runtime's events spell it as on disk
          var onDisk = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
          foreach (var load in log.Events.ByEventType<ModuleLoadUnloadTraceData>().Where(load => !string.IsNullOrEmpty(load.ModuleILPath)))
            onDisk[load.ModuleILPath] = load.ModuleILPath;
          string OnDisk(string path) => path != null && onDisk.TryGetValue(path, out var spelt) ? spelt : path;
          foreach (var sample in log.Events.Where(e => e.ProviderName == "Microsoft-DotNETCore-SampleProfiler" && e.EventName == "Thread/Sample"))
          {
            var frames = new List<string>();
            for (var frame = sample.CallStack(); frame != null; frame = frame.Caller)
            {
              var module = frame.CodeAddress.ModuleFile is { } file ? Path.GetFileNameWithoutExtension(OnDisk(file.FilePath)) : frame.CodeAddress.ModuleName;
              frames.Add(frame.CodeAddress.FullMethodName is var method && !string.IsNullOrEmpty(method) ? $"{module}!{method}" : module);
            }
            frames.Reverse();
            var key = (sample.ThreadID, string.Join("\n", frames));
            stacks[key] = stacks.TryGetValue(key, out var count) ? count + 1 : 1;
          }
          foreach (var module in log.Processes.SelectMany(process => process.LoadedModules).Where(module => !string.IsNullOrEmpty(module.FilePath)))
            modules.GetOrCreateValue(Path.GetFileName(OnDisk(module.FilePath)), () => new HashSet<string>()).Add(OnDisk(module.FilePath));
        }

      SnapshotWriter.Write(indexFile, myConfig.Info is TimelineInfo ? SnapshotSections.TimelineMagic : SnapshotSections.PerformanceMagic,
        new (int, Action<BinaryWriter>)[]
        {
          (SnapshotSections.Run, writer =>
          {
            // the process's name: its program's file name, as the solution's outputs are named
            writer.Write(Path.GetFileName(info.Executable));
            writer.Write(info.CommandLine);
            writer.Write(startTime.Ticks);
            writer.Write(DateTime.UtcNow.Ticks);
            writer.Write(HostXmlUtil.ToXmlString(myConfig));
          }),
          (SnapshotSections.ModulePaths, writer =>
          {
            writer.Write(modules.Count);
            foreach (var module in modules)
            {
              writer.Write(module.Key);
              writer.Write(module.Value.Count);
              foreach (var path in module.Value) writer.Write(path);
            }
          }),
          (SnapshotSections.CallStacks, writer =>
          {
            writer.Write(stacks.Count);
            foreach (var stack in stacks)
            {
              var frames = stack.Key.Frames.Split('\n');
              writer.Write(stack.Value);
              writer.Write(stack.Key.Thread);
              writer.Write(frames.Length);
              foreach (var frame in frames) writer.Write(frame);
            }
          }),
        });
    }

    private sealed class Subscription : IHostProfileSubscription
    {
      public ListEvents<ICoreHostProfile> Connections { get; } = new ListEvents<ICoreHostProfile>(Lifetime.Eternal, "Connections");
      IReadonlyCollectionEvents<ICoreHostProfile> IHostProfileSubscription.Connections => Connections;
      public ISignal<AlertEventArgs> HostAlert { get; } = new Signal<AlertEventArgs>("HostAlert");
      public ISignal<ExitCodeGetter> ProfilingFinished { get; } = new Signal<ExitCodeGetter>("ProfilingFinished");
      /// <summary>A core can detach (its Kill command is not the core's: the session's controller handles it).</summary>
      public IReadOnlyCollection<CoreCloseWay> SupportedCoreCloseWays { get; } = new[] { CoreCloseWay.Detach };
    }

    /// <summary>The core in the profiled process: it collects over EventPipe sessions, each written to a trace, and runs
    /// its commands and its finish one at a time, in order.</summary>
    private sealed class Core : IMeasureCoreHostProfile
    {
      private readonly MeasureProfilingInstance myInstance;
      private readonly DiagnosticsClient myClient;
      /// <summary>The traces collected since the last snapshot, the last one while collecting.</summary>
      private readonly List<string> myTraces = new List<string>();
      private DateTime myCollectingSince;
      private EventPipeSession mySession;
      private Task myCopying;
      private Task myWork = Task.CompletedTask;

      public Core(MeasureProfilingInstance instance, DiagnosticsClient client, int processId, string executable, string commandLine)
      {
        myInstance = instance;
        myClient = client;
        CoreIdentity = new CoreIdentity(Guid.NewGuid(), Guid.NewGuid());
        ProfileeProcessInfo = new ProfileeProcessInfo
        {
          ProcessId = processId,
          Executable = executable,
          CommandLine = commandLine,
          UserName = Environment.UserName,
          InstructionSet = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? InstructionSet.ARM64 :
            RuntimeInformation.OSArchitecture == Architecture.X86 ? InstructionSet.X86 : InstructionSet.X64,
          Runtime = new RuntimeInfo(RuntimeType.CoreCLR, new Version(0, 0, 0, 0)),
        };
      }

      public CoreIdentity CoreIdentity { get; }
      public ProfileeProcessInfo ProfileeProcessInfo { get; }
      public ISignal<OperationEventArgs> Operation { get; } = new Signal<OperationEventArgs>("Operation");
      public ISignal<AlertEventArgs> Alert { get; } = new Signal<AlertEventArgs>("Alert");
      public ISignal<SnapshotDoneEventArgs> SnapshotDone { get; } = new Signal<SnapshotDoneEventArgs>("SnapshotDone");
      public IProperty<MeasureCoreHostProfileStates> MeasureState { get; } = new Property<MeasureCoreHostProfileStates>(Lifetime.Eternal, "MeasureState");
      public TaskCompletionSource<bool> Detached { get; } = new TaskCompletionSource<bool>();
      public bool CanClose(CoreCloseWay way) => way == CoreCloseWay.Detach;

      public void Execute(MeasureCoreCommand command) => Run(() =>
      {
        if (MeasureState.Value == MeasureCoreHostProfileStates.StateFinishing || Detached.Task.IsCompleted) return;
        var collecting = mySession != null;
        switch (command)
        {
          case MeasureCoreCommand.StartNewSession:
            StartCollecting();
            MeasureState.Value = MeasureCoreHostProfileStates.StateRunningMeasuring;
            break;
          case MeasureCoreCommand.EndCurrentSession:
            StopCollecting(true);
            MeasureState.Value = MeasureCoreHostProfileStates.StateRunning;
            break;
          case MeasureCoreCommand.TakeSnapshot:
            StopCollecting(true);
            var traces = myTraces.ToList();
            var since = myCollectingSince;
            myTraces.Clear();
            if (collecting) StartCollecting();
            TakeSnapshot(traces, since, MeasureState.Value);
            break;
          case MeasureCoreCommand.Detach:
            StopCollecting(true);
            foreach (var trace in myTraces) File.Delete(trace);
            Detached.SetResult(true);
            break;
          default:
            ourLogger.Warn($"{command} for {CoreIdentity.ToLog()}: the core does not take it");
            break;
        }
      });

      /// <summary>Runs the work after the core's work before it.</summary>
      public Task Run(Action work)
      {
        lock (this) return myWork = myWork.ContinueWith(_ => ourLogger.Catch(work));
      }

      /// <summary>After the process has ended: the snapshot of what was collected since the last one.</summary>
      public void Finish()
      {
        if (Detached.Task.IsCompleted) return;
        MeasureState.Value = MeasureCoreHostProfileStates.StateFinishing;
        StopCollecting(false);
        TakeSnapshot(myTraces.ToList(), myCollectingSince, MeasureCoreHostProfileStates.StateFinishing);
      }

      public void StartCollecting()
      {
        var providers = new[]
        {
          new EventPipeProvider("Microsoft-DotNETCore-SampleProfiler", EventLevel.Informational),
          new EventPipeProvider("Microsoft-Windows-DotNETRuntime", EventLevel.Informational, (long) ClrTraceEventParser.Keywords.Default),
        };
        var trace = NewFile(".nettrace").FullPath;
        var session = mySession = myClient.StartEventPipeSession(providers, true);
        myCopying = Task.Run(() =>
        {
          using (var file = File.Create(trace)) session.EventStream.CopyTo(file);
        });
        if (myTraces.Count == 0) myCollectingSince = DateTime.UtcNow;
        myTraces.Add(trace);
      }

      /// <summary>A new file of the process in the snapshots' folder.</summary>
      private FileSystemPath NewFile(string extension) => myInstance.mySnapshotsFolder.Combine(
        $"{Path.GetFileNameWithoutExtension(ProfileeProcessInfo.Executable)}-{ProfileeProcessInfo.ProcessId}-{Guid.NewGuid():N}{extension}");

      /// <summary>Ends the session collecting, if one is: stopped (its rundown names the methods), else ended by the runtime
      /// with the process.</summary>
      private void StopCollecting(bool stop)
      {
        if (mySession == null) return;
        if (stop) mySession.Stop();
        myCopying.Wait();
        mySession.Dispose();
        mySession = null;
      }

      /// <summary>Writes the snapshot of the traces, and reports it on the main thread, then the state after it.</summary>
      private void TakeSnapshot(List<string> traces, DateTime since, MeasureCoreHostProfileStates after)
      {
        if (traces.Count == 0) return;
        var indexFile = NewFile(myInstance.myConfig.Info is TimelineInfo ? ".dtt" : ".dtp");
        try
        {
          myInstance.WriteSnapshot(traces, indexFile, ProfileeProcessInfo, since);
        }
        catch (Exception e)
        {
          ourLogger.Warn(e, "No snapshot");
          Alert.Fire(new AlertEventArgs("The snapshot could not be written: " + e.Message, (HResults) e.HResult));
          return;
        }
        finally
        {
          foreach (var trace in traces)
          {
            File.Delete(trace);
            File.Delete(trace + ".etlx");
          }
        }
        myInstance.myThreading.Dispatcher.Invoke("SnapshotDone", () =>
        {
          MeasureState.Value = MeasureCoreHostProfileStates.SnapshotDone;
          Operation.Fire(new OperationEventArgs(StartProgressFinish.StartSession, 0));
          Operation.Fire(new OperationEventArgs(StartProgressFinish.Progress, 1));
          SnapshotDone.Fire(new SnapshotDoneEventArgs(indexFile));
          Operation.Fire(new OperationEventArgs(StartProgressFinish.FinishSession, 1));
          MeasureState.Value = after;
        });
      }
    }
  }
}
