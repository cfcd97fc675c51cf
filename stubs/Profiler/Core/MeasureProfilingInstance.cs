// Stand-in for the dotTrace profiler's launcher and core (JetBrains.ProfilingInstance.MeasureProfilingInstance): a run
// starts the configured application (a .dll through `dotnet`) with the runtime told to wait on a diagnostic port for the
// profiler, or attaches to a running process; its core connects over EventPipe, samples the threads' stacks (the
// runtime's sample profiler) and the modules loaded, and when the process ends writes a snapshot of what it measured.
// It reports the core's connection, measuring states, alerts, the snapshot and the end of the run to the viewers.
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
      var isDll = argument.FileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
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
      Measure(new DiagnosticsClient(argument.ProcessId), process, executable, executable, resume: false);
      return process.HasExited ? process.ExitCode : (int?) null;
    }

    /// <summary>Connects the core, samples the process until it ends, writes the snapshot and disconnects.</summary>
    private void Measure(DiagnosticsClient client, Process process, string executable, string commandLine, bool resume)
    {
      var startTime = DateTime.UtcNow;
      var trace = mySnapshotsFolder.Combine($"{Path.GetFileNameWithoutExtension(executable)}-{process.Id}-{Guid.NewGuid():N}");
      var providers = new[]
      {
        new EventPipeProvider("Microsoft-DotNETCore-SampleProfiler", EventLevel.Informational),
        new EventPipeProvider("Microsoft-Windows-DotNETRuntime", EventLevel.Informational, (long) ClrTraceEventParser.Keywords.Default),
      };
      var core = new Core(process.Id, executable, commandLine);
      using (var session = client.StartEventPipeSession(providers, true))
      {
        var copying = Task.Run(() =>
        {
          using (var file = File.Create(trace.FullPath + ".nettrace")) session.EventStream.CopyTo(file);
        });
        if (resume) client.ResumeRuntime();
        mySubscription.Connections.Add(core);
        core.MeasureState.Value = myConfig.Info is PerformanceInfo performance && !performance.StartImmediately ||
                                  myConfig.Info is TimelineInfo timeline && !timeline.StartImmediately
          ? MeasureCoreHostProfileStates.StateRunning
          : MeasureCoreHostProfileStates.StateRunningMeasuring;
        // the runtime ends the session's stream when the process ends
        copying.Wait();
        process.WaitForExit();
      }

      core.MeasureState.Value = MeasureCoreHostProfileStates.StateFinishing;
      core.Operation.Fire(new OperationEventArgs(StartProgressFinish.StartSession, 0));
      var indexFile = trace.AddSuffix(myConfig.Info is TimelineInfo ? ".dtt" : ".dtp");
      try
      {
        WriteSnapshot(trace.FullPath + ".nettrace", trace.FullPath + ".etlx", indexFile, core.ProfileeProcessInfo, startTime);
        core.Operation.Fire(new OperationEventArgs(StartProgressFinish.Progress, 1));
        core.SnapshotDone.Fire(new SnapshotDoneEventArgs(indexFile));
      }
      catch (Exception e)
      {
        ourLogger.Warn(e, "No snapshot");
        core.Alert.Fire(new AlertEventArgs("The snapshot could not be written: " + e.Message, (HResults) e.HResult));
      }
      finally
      {
        File.Delete(trace.FullPath + ".nettrace");
        File.Delete(trace.FullPath + ".etlx");
        core.Operation.Fire(new OperationEventArgs(StartProgressFinish.FinishSession, 1));
        mySubscription.Connections.Remove(core);
      }
    }

    /// <summary>The call stacks sampled and the modules loaded, read from the trace, with the run.</summary>
    private void WriteSnapshot(string nettrace, string etlx, FileSystemPath indexFile, ProfileeProcessInfo info, DateTime startTime)
    {
      var stacks = new Dictionary<(int Thread, string Frames), int>();
      var modules = new Dictionary<string, HashSet<string>>();
      using (var log = new TraceLog(TraceLog.CreateFromEventPipeDataFile(nettrace, etlx)))
      {
        foreach (var sample in log.Events.Where(e => e.ProviderName == "Microsoft-DotNETCore-SampleProfiler" && e.EventName == "Thread/Sample"))
        {
          var frames = new List<string>();
          for (var frame = sample.CallStack(); frame != null; frame = frame.Caller)
            frames.Add(frame.CodeAddress.FullMethodName is var method && !string.IsNullOrEmpty(method) ? $"{frame.CodeAddress.ModuleName}!{method}" : frame.CodeAddress.ModuleName);
          frames.Reverse();
          var key = (sample.ThreadID, string.Join("\n", frames));
          stacks[key] = stacks.TryGetValue(key, out var count) ? count + 1 : 1;
        }
        foreach (var module in log.Processes.SelectMany(process => process.LoadedModules).Where(module => !string.IsNullOrEmpty(module.FilePath)))
          modules.GetOrCreateValue(Path.GetFileName(module.FilePath), () => new HashSet<string>()).Add(module.FilePath);
      }

      SnapshotWriter.Write(indexFile, myConfig.Info is TimelineInfo ? SnapshotSections.TimelineMagic : SnapshotSections.PerformanceMagic,
        new (int, Action<BinaryWriter>)[]
        {
          (SnapshotSections.Run, writer =>
          {
            writer.Write(info.Executable);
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
      /// <summary>A core's process can be killed (KillAllCores); the core does not detach.</summary>
      public IReadOnlyCollection<CoreCloseWay> SupportedCoreCloseWays { get; } = new[] { CoreCloseWay.Kill };
    }

    private sealed class Core : IMeasureCoreHostProfile
    {
      public Core(int processId, string executable, string commandLine)
      {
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
      public bool CanClose(CoreCloseWay way) => way == CoreCloseWay.Kill;
    }
  }
}
