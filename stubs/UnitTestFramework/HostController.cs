// Stand-in for dotCommon's profiler-aware test runner host (JetBrains.Common.UnitTesting.HostController) and the
// platform's process start patchers (JetBrains.Application.Processes): a run's test runner is its test assembly, an
// xUnit.net v3 program that runs the tests it is given by name (-method); the subclass starts it under its profiler, and
// the run ends when the profiling does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Application.Processes;
using JetBrains.Application.Threading;
using JetBrains.Lifetimes;
using JetBrains.ProfilingInstance;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.ReSharper.UnitTestFramework.Strategy;
using JetBrains.Util;

namespace JetBrains.Application.Processes
{
  /// <summary>Changes how the IDE starts a process (its environment).</summary>
  public interface IProcessStartInfoPatcher { }

  public interface ISolutionProcessStartInfoPatcher : IProcessStartInfoPatcher { }

  /// <summary>Nothing to change here.</summary>
  [ProjectModel.SolutionComponent]
  public class SolutionProcessStartInfoPatcher : ISolutionProcessStartInfoPatcher { }
}

namespace JetBrains.Common.UnitTesting.HostController
{
  public enum ClrEngine { Mono, NetClassic, DotNetCore, NetStandard }

  public enum ControlKindProviderMode { ConsoleRunner }

  /// <summary>How the profiling core is controlled, and from where.</summary>
  public sealed class ControlKindSettings
  {
    public Profiler.Windows.Options.ControlKind? ControlKind { get; set; }
    public string RemoteEndPoint { get; set; }
  }

  /// <summary>A profiler to chain the core to.</summary>
  public sealed class ChainCoreInfo { }

  public interface IControlKindProvider
  {
    ControlKindSettings GetControlKindSettings(IUnitTestRun run, ControlKindProviderMode mode);
  }

  /// <summary>A console runner's core measures from its start to its end: nothing controls it.</summary>
  [SolutionComponent]
  public class ControlKindProvider : IControlKindProvider
  {
    public ControlKindSettings GetControlKindSettings(IUnitTestRun run, ControlKindProviderMode mode) =>
      new ControlKindSettings { ControlKind = Profiler.Windows.Options.ControlKind.User };
  }

  public abstract class ProfilerTaskRunnerHostController : ITaskRunnerHostController
  {
    private readonly IControlKindProvider myControlKindProvider;

    protected ProfilerTaskRunnerHostController(ILogger logger, IUnitTestLaunch launch, IProcessStartInfoPatcher patcher,
      IControlKindProvider controlKindProvider, IThreading threading)
    {
      Logger = logger;
      Launch = launch;
      myControlKindProvider = controlKindProvider;
    }

    protected ILogger Logger { get; }
    protected IUnitTestLaunch Launch { get; }
    public abstract string HostId { get; }
    /// <summary>The test runner's side of the host, by its type name.</summary>
    protected abstract string ReSharperTestRunnerClientControllerTypeName { get; }
    protected abstract ControlKindProviderMode ControlKindProviderMode { get; }

    public Task PrepareForRun(IUnitTestRun run) => PrepareForRunCore(run);

    /// <summary>The projects are built by the launch: nothing more to prepare.</summary>
    protected virtual Task PrepareForRunCore(IUnitTestRun run) => Task.CompletedTask;

    protected abstract Task<IMeasureProfilingInstance> StartTaskRunnerProfiling(IUnitTestRun run, FileSystemPath runnerPath, string runnerCommandLineArgs,
      FileSystemPath workingDirectory, IDictionary<string, string> additionalEnvironment, ChainCoreInfo chainProfiler, IUnitTestRunStrategy strategy);

    protected abstract Task<IMeasureProfilingInstance> StartMetroTestsProfiling(IUnitTestRun run, string packageFullName);

    public ReSharper.TaskRunnerFramework.ClientControllerInfo GetClientControllerInfo(IUnitTestRun run) => null;

    protected ControlKindSettings GetControlKindSettings(IUnitTestRun run) => myControlKindProvider.GetControlKindSettings(run, ControlKindProviderMode);

    /// <summary>The runtime of the run's framework (its version for .NET Core); .NET Framework runs on Mono off Windows.</summary>
    protected ClrEngine GetClrEngine(IUnitTestRun run, out Version netCoreAppVersion)
    {
      netCoreAppVersion = run.TargetFrameworkId.IsNetCoreApp ? run.TargetFrameworkId.Version : null;
      return run.TargetFrameworkId.IsNetCoreApp ? ClrEngine.DotNetCore : !run.TargetFrameworkId.IsNetFramework ? ClrEngine.NetStandard
        : PlatformUtil.IsRunningUnderWindows ? ClrEngine.NetClassic : ClrEngine.Mono;
    }

    /// <summary>Starts the run's tests in their test assembly under the profiler; done when the profiling ends.</summary>
    public async Task RunAsync(IUnitTestRun run)
    {
      var runner = run.Project.GetOutputFilePath(run.TargetFrameworkId);
      var arguments = string.Join(" ", run.Elements.Select(element => "-method \"" + element.Id.Id + "\""));
      var profiling = await StartTaskRunnerProfiling(run, runner, arguments, runner.Directory, new Dictionary<string, string>(), null, run.RunStrategy);
      if (profiling == null) return;
      var finished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
      profiling.AddProfilerResultsHandler(Launch.Lifetime, new DelegateResultHandler(null, null, null, null, null, _ => finished.TrySetResult(true)));
      await finished.Task;
    }
  }
}

namespace JetBrains.Common.UnitTesting.HostController.StrategyBasedControlKindProviders.VanillaMSTestV1
{
  /// <summary>Names the group of a snapshot that an MSTest v1 test case's coverage goes to (the in-process data
  /// collector of vstest, Windows only).</summary>
  public interface IGroupIdGenerator
  {
    string GenerateGroupId(string testCaseFqn);
    string DefaultGroupId { get; }
  }

  public interface IGroupIdGeneratorFactory
  {
    IGroupIdGenerator TryCreate(IUnitTestRun run);
  }

  /// <summary>No groups: a run's coverage is one.</summary>
  [SolutionComponent]
  public class NullGroupIdGeneratorFactory : IGroupIdGeneratorFactory
  {
    public IGroupIdGenerator TryCreate(IUnitTestRun run) => null;
  }
}
