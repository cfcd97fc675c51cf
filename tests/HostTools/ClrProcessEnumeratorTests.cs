using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Application.BuildScript;
using JetBrains.Application.BuildScript.Compile;
using JetBrains.Application.BuildScript.DepsJson;
using JetBrains.Application.BuildScript.Install.Launcher;
using JetBrains.Application.BuildScript.Solution;
using JetBrains.Build;
using JetBrains.Collections.Viewable;
using JetBrains.Core;
using JetBrains.Lifetimes;
using JetBrains.Platform.DebuggerAgent.Model;
using JetBrains.Rd;
using JetBrains.Rd.Impl;
using JetBrains.Rd.Tasks;
using JetBrains.ReSharperAutomationTools.CommandLine.Common.BuildScript;
using JetBrains.ReSharperAutomationTools.ReSharperHost.MsClrProcessEnumerator.Worker;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Xunit;

namespace Tests.HostTools
{
  /// <summary>Rider's side of "Attach to process": it listens (or connects), binds the model and answers the enumerator's heartbeat.</summary>
  public sealed class ClrProcessEnumeratorTests : IDisposable
  {
    /// <summary>
    /// Every wait in this class gives up after one minute, so a stuck enumerator fails the test
    /// instead of hanging it.
    /// </summary>
    private static readonly TimeSpan ourTimeout = TimeSpan.FromMinutes(1);

    private readonly LifetimeDefinition myRider = new LifetimeDefinition();
    private readonly IScheduler myScheduler;
    private readonly SocketWire.Server myWire;
    private readonly DebuggerProcessAgentModel myModel;

    public ClrProcessEnumeratorTests()
    {
      // The scheduler, wire and model all live on myRider, so terminating it in Dispose stops all
      // of them together.
      myScheduler = SingleThreadScheduler.RunOnSeparateThread(myRider.Lifetime, "Rider");
      // The enumerator is told this wire's Port when it should connect to Rider.
      myWire = new SocketWire.Server(myRider.Lifetime, myScheduler, null, "Rider");
      myModel = Bind(myWire, IdKind.Server);
    }

    /// <summary>
    /// Every model shares myRider's lifetime and scheduler. IdKind must differ from the peer's:
    /// Server on the wire Rider listens on, Client where Rider connects.
    /// </summary>
    private DebuggerProcessAgentModel Bind(IWire wire, IdKind kind)
    {
      var lifetime = myRider.Lifetime;
      var model = new DebuggerProcessAgentModel(lifetime, new Protocol("Rider", new Serializers(), new Identities(kind), myScheduler, wire, lifetime));
      ((IRdEndpoint<Unit, Unit>) model.HeartbeatPong).Set((_, _) => RdTask<Unit>.Successful(Unit.Instance));
      return model;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)] // remote debugging: Rider connects to the listening enumerator more than a heartbeat period later
    public void EnumeratorListsTheClientAsADotNetProcessAndExitsWhenTheHeartbeatStops(bool listening)
    {
      // Without a port argument, the enumerator does not connect to myWire; it listens on
      // RemoteAgentListenPort itself. The path is quoted so that spaces in it survive.
      var start = new ProcessStartInfo("dotnet", $"\"{typeof(EntryPoint).Assembly.Location}\"" + (listening ? "" : $" {myWire.Port}"));
      // The test process stands as the enumerator's parent process.
      start.Environment[EntryPoint.ENUMERATOR_PARENT_PROCESS_PID] = Environment.ProcessId.ToString();
      // A fresh temporary folder per run keeps this run's logs apart from other runs.
      start.Environment["RESHARPER_HOST_LOG_DIR"] = Directory.CreateTempSubdirectory().FullName;
      using var enumerator = Process.Start(start)!;
      var model = myModel;
      if (listening)
      {
        var port = new IPEndPoint(IPAddress.Loopback, DebuggerProcessAgentMaster.RemoteAgentListenPort);
        // Each refused connect pauses 100 ms before SpinUntil asks again, until ourTimeout runs
        // out.
        bool Listens()
        {
          using var probe = new TcpClient(); // says no hello, so the enumerator takes it for no Rider
          try { probe.Connect(port); return true; }
          catch (SocketException) { Thread.Sleep(100); return false; }
        }
        Assert.True(SpinWait.SpinUntil(Listens, ourTimeout));
        Thread.Sleep(TimeSpan.FromSeconds(6)); // more than the heartbeat period (5 s)
        // In this case Rider talks over a second model on a client wire, and myModel's server wire
        // stays idle.
        model = Bind(new SocketWire.Client(myRider.Lifetime, myScheduler, port, "Rider"), IdKind.Client);
      }

      // Sync blocks until the enumerator answers or the call fails.
      var processes = ((IRdCall<bool, CalculateProcessesResult>) model.CalculateProcesses).Sync(true).Processes;

      // The test process must be listed exactly once, as a generic process with a single CoreCLR
      // runtime.
      var self = Assert.IsType<GenericProcessInfo>(Assert.Single(processes, process => process.Pid == Environment.ProcessId));
      Assert.Equal(Process.GetCurrentProcess().ProcessName, self.Name);
      Assert.IsType<GenericCoreClrRuntime>(Assert.Single(self.Runtimes));
      Assert.Contains(Path.GetFileName(Environment.GetCommandLineArgs()[0]), self.CommandLine);
      // The enumerator lists its own process as well.
      Assert.Contains(processes, process => process.Pid == enumerator.Id);
      Assert.False(enumerator.HasExited);

      // Ending Rider's lifetime closes the wire and stops the pongs. The enumerator must notice
      // this and exit with 0 within the timeout.
      myRider.Terminate();
      Assert.True(enumerator.WaitForExit(ourTimeout));
      Assert.Equal(0, enumerator.ExitCode);
    }

    [Fact]
    public void ErrorsLoggedInTheEnumeratorReachRiderAndWarningsDoNot()
    {
      // Errors arrive on the scheduler thread, and the blocking collection hands them to the test
      // thread.
      var errors = new BlockingCollection<string>();
      myModel.LogError.Advise(myRider.Lifetime, errors.Add);
      using var listening = new ManualResetEventSlim(); // the first heartbeat comes once the enumerator listens to the log
      ((IRdEndpoint<Unit, Unit>) myModel.HeartbeatPong).Set((_, _) => { listening.Set(); return RdTask<Unit>.Successful(Unit.Instance); });
      var logger = Logger.GetLogger<ClrProcessEnumeratorTests>();
      using var enumerator = new LifetimeDefinition();
      // Start runs on a pool thread, so this thread is free to log and wait in the meantime.
      var master = Task.Run(() => new DebuggerProcessAgentMaster(logger, enumerator.Lifetime, myWire.Port).Start());
      Assert.True(listening.Wait(ourTimeout));

      // A fresh GUID tells this run's messages apart from any earlier errors in the log.
      var id = Guid.NewGuid();
      logger.Warn($"Warning {id}");
      logger.Error(new InvalidOperationException("Cause"), $"Error {id}");

      var received = new List<string>();
      // The warning is logged before the error, so if it reached Rider it would be among the
      // messages taken before the error.
      while (!received.Any(message => message.Contains($"Error {id}")))
      {
        Assert.True(errors.TryTake(out var message, ourTimeout));
        received.Add(message);
      }
      // The exception's type and message travel with the last message.
      Assert.Contains("InvalidOperationException: Cause", received.Last());
      Assert.DoesNotContain(received, message => message.Contains($"Warning {id}"));
      // Ending the enumerator's lifetime lets Start return, which completes the task.
      enumerator.Terminate();
      Assert.True(master.Wait(ourTimeout));
    }

    [Fact]
    public void BuildStepsGiveTheRuntimeConfigDepsJsonAndLaunchersOfThePresentSubplatform()
    {
      var subplatform = new SubplatformName(RelativePath.Parse("ReSharperAutomationTools\\src\\ReSharperHost"));
      // This builds a fake product home: an empty runtimeconfig at the worker's expected path,
      // plus a fake launcher file.
      var home = Directory.CreateTempSubdirectory().FullName;
      var config = Path.Combine(home, "ReSharperAutomationTools", "src", "ReSharperHost", "MsClrProcessEnumerator.Worker",
        "JetBrains.ReSharperAutomationTools.ReSharperHost.MsClrProcessEnumerator.Worker.runtimeconfig.json");
      Directory.CreateDirectory(Path.GetDirectoryName(config)!);
      File.WriteAllText(config, "{}");
      var launcher = Path.Combine(home, "Launcher.exe");
      // "MZ launcher" is 11 ASCII bytes, and each packaged launcher must start with them.
      File.WriteAllText(launcher, "MZ launcher");
      var program = typeof(EntryPoint).Assembly;
      List<object> Run(AllAssembliesOnSources sources) => BuildStepRunner.Run(program, new ProductHomeDirArtifact(FileSystemPath.Parse(home)), sources,
        new LauncherInstallHelper(sources, FileSystemPath.Parse(launcher)), Lifetime.Eternal, Logger.GetLogger<ClrProcessEnumeratorTests>());

      // The subplatform lists the worker assembly, so the build steps produce its artifacts.
      var artifacts = Run(new AllAssembliesOnSources(new Dictionary<SubplatformName, string[]> { [subplatform] = new[] { program.GetName().Name! } }));
      var copy = Assert.Single(artifacts.OfType<CopyFileToOutputRequest>());
      Assert.Equal(Path.GetFileName(config), copy.File.RelativePath.ToString());
      Assert.Equal(subplatform, copy.Subplatform);
      Assert.Equal(program.GetName().Name, Assert.Single(artifacts.OfType<DepsJsonFile>()).Host);
      var launchers = artifacts.OfType<SubplatformFileForPackagingFast>().ToList();
      // Exactly these two launchers are expected, in this order.
      Assert.Equal(new[] { "RiderClrProcessEnumerator.exe", "RiderClrProcessEnumerator.x86.exe" }, launchers.Select(file => file.File.RelativePath.ToString()));
      foreach (var file in launchers)
      {
        Assert.Equal(subplatform, file.SubplatformName);
        Assert.Equal("MZ launcher", Encoding.ASCII.GetString(file.File.Content, 0, 11));
        // The launcher's resources are appended as a zip, which ZipArchive reads straight from the
        // launcher bytes.
        using var resources = new ZipArchive(new MemoryStream(file.File.Content));
        // The command line resource is UTF-16, and every switch ends with a NUL.
        using var commandLine = new StreamReader(resources.GetEntry("Resources/#10/#8768")!.Open(), Encoding.Unicode);
        Assert.Equal("/Launcher::Mode:InvokeMethod\0/Launcher::AssemblyName:JetBrains.ReSharperAutomationTools.ReSharperHost.MsClrProcessEnumerator.Worker\0" +
          "/Launcher::ClassName:JetBrains.ReSharperAutomationTools.ReSharperHost.MsClrProcessEnumerator.Worker.EntryPoint\0/Launcher::MethodName:Main\0" +
          "/Launcher::NetVersion:4.0.0.0\0/Launcher::NoBlockOnError\0/Launcher::NoOutOnError\0", commandLine.ReadToEnd());
      }

      // With no subplatforms, the build steps produce no artifacts at all.
      Assert.Empty(Run(new AllAssembliesOnSources(new Dictionary<SubplatformName, string[]>())));
    }

    public void Dispose() => myRider.Terminate();
  }
}
