/*
 * Runs unit tests under the profiler for a launch. PrepareForRunCore checks that the run strategy
 * and CLR engine can be profiled, then on the first run obtains a profile configuration once and
 * attaches it to each run through a data key. StartTaskRunnerProfiling and
 * StartMetroTestsProfiling turn the runner process or package into an IDE profiling configuration
 * and hand it to BuildProfilingTask. That method chains three tasks: wait for a one-slot
 * semaphore, build the final configuration, then start profiling in the controller's shared
 * session. The semaphore is released when profiling reports results or the last stage fails, so
 * this controller's profiled runs proceed one at a time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Processes;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Common.UnitTesting.HostController;
using JetBrains.Diagnostics;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Configuration.Argument;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Profiler.Windows.Argument;
using JetBrains.Profiler.Windows.Options;
using JetBrains.ProfilingInstance;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.ReSharper.UnitTestFramework.Strategy;
using JetBrains.Util;
using JetBrains.Util.Logging;
using ProfilerClrEngine = JetBrains.Profiler.Windows.Argument.ClrEngine;
using ClrEngine = JetBrains.Common.UnitTesting.HostController.ClrEngine;

namespace JetBrains.dotTrace.Ide.Core.UnitTesting.Core.UnitTestRunner
{
  public class PerformanceTaskRunnerHostController : ProfilerTaskRunnerHostController
  {
    /// <summary>
    /// Key under which PrepareForRunCore stores the prepared configuration on each run; it is read
    /// back when profiling starts, and a run without it makes BuildProfilingTask return a faulted
    /// task.
    /// </summary>
    private static readonly Key<ProfileConfiguration> ourEditedProfileConfiguration =
      new("ProfileConfiguration");

    private readonly IShellLocks myShellLocks;
    private readonly IThreading myThreading;
    private readonly IProfileConfigurationManager myConfigurationManager;
    /// <summary>
    /// Created on the first use of Value, inside BuildProfilingTask, by asking the launcher for a
    /// session tied to the launch lifetime; later runs of this controller reuse it. A null session
    /// cancels profiling.
    /// </summary>
    private readonly Lazy<UnitTestProfileSession?> myActiveSession;
    /// <summary>
    /// One-slot gate: it is taken before a run's profiling starts and released when that profiling
    /// reports results or the final stage fails, so a second run waits until the first has
    /// finished.
    /// </summary>
    private readonly SemaphoreSlim mySignal = new(1, 1);

    /// <summary>
    /// Makes the configuration be prepared only once per controller. Later runs reuse
    /// myEditedConfiguration, including a null one, which then cancels them too.
    /// </summary>
    private bool myIsFirstRun;
    private ProfileConfiguration? myEditedConfiguration;

    public PerformanceTaskRunnerHostController(
      ILogger logger,
      IUnitTestLaunch launch,
      IShellLocks shellLocks,
      IThreading threading,
      string hostId,
      IUnitTestSessionLauncher launcher,
      IProfileConfigurationManager configurationManager,
      IControlKindProvider controlKindProvider,
      IDotTraceEvaluationTrackerFacade evaluationTrackerFacade,
      IProcessStartInfoPatcher processStartInfoPatcher)
      : base(logger, launch, processStartInfoPatcher, controlKindProvider, threading)
    {
      myShellLocks = shellLocks;
      myThreading = threading;
      HostId = hostId;
      myConfigurationManager = configurationManager;
      myActiveSession = Lazy.Of(() => launcher.StartNewSession(launch.Lifetime), true);
      // Reported once each time a controller is built.
      evaluationTrackerFacade.FireEntityUsed();
      myIsFirstRun = true;
      myEditedConfiguration = null;
    }

    public override string? HostId { get; }

    /// <summary>
    /// Returns an already-faulted task for any run that is neither out-of-process nor MSTest Metro,
    /// and for any CLR engine that ClrEngineIsSupported refuses on this platform.
    /// </summary>
    protected override Task PrepareForRunCore(IUnitTestRun run)
    {
      if (!(run.RunStrategy is IOutOfProcessUnitTestRunStrategy
            || run.RunStrategy is IMsTestMetroStrategy))
      {
        return Task.FromException(
          new NotSupportedException("Unable to profile the test: Currently, this type of tests is not supported"));
      }

      var clrEngine = GetClrEngine(run, out var netCoreAppVersion);
      if (!ClrEngineIsSupported(clrEngine, netCoreAppVersion, out var notSupportedMessage))
        return Task.FromException(new NotSupportedException(notSupportedMessage));

      // Runs after the base preparation on the guarded main-thread scheduler. Rethrowing the
      // antecedent's AggregateException faults this continuation, so a failed base preparation is
      // not hidden.
      return base.PrepareForRunCore(run)
        .ContinueWith(task =>
        {
          Logger.Trace("Preparing configuration");
          if (task.Exception != null)
            throw task.Exception;

          if (myIsFirstRun)
          {
            var isMetro = run.RunStrategy is IMsTestMetroStrategy;
            // Prepared under the UnitTestPerformance source with arguments not shown; the result
            // is kept for every later run of this controller.
            myEditedConfiguration = myConfigurationManager.PrepareProfileConfiguration(
              ConfigurationSource.UnitTestPerformance,
              isMetro ? ShowArgumentsMode.DoNotShow : ShowArgumentsMode.DoNotShow,
              "Profile Unit Tests");
            myIsFirstRun = false;
          }

          // A null configuration turns the run into a cancellation rather than an error.
          if (myEditedConfiguration == null)
            throw new OperationCanceledException();

          run.PutData(ourEditedProfileConfiguration, myEditedConfiguration);
        }, myShellLocks.Tasks.GuardedMainThreadScheduler);
    }

    protected override string ReSharperTestRunnerClientControllerTypeName =>
      "Performance.PerformanceTestRunnerClientController";

    protected override ControlKindProviderMode ControlKindProviderMode => ControlKindProviderMode.ConsoleRunner;

    /// <summary>
    /// Checks the engine again and returns an already-faulted task if it is refused, so no profiler
    /// is started for it.
    /// </summary>
    protected override Task<IMeasureProfilingInstance?> StartTaskRunnerProfiling(
      IUnitTestRun run,
      FileSystemPath runnerPath,
      string runnerCommandLineArgs,
      FileSystemPath workingDirectory,
      IDictionary<string, string> additionalEnvironment,
      ChainCoreInfo chainProfiler,
      IUnitTestRunStrategy strategy)
    {
      var clrEngine = GetClrEngine(run, out var netCoreAppVersion);
      if (!ClrEngineIsSupported(clrEngine, netCoreAppVersion, out var notSupportedMessage))
      {
        var source = new TaskCompletionSource<IMeasureProfilingInstance?>();
        source.SetException(new NotSupportedException(notSupportedMessage));
        return source.Task;
      }

      var controlKindSettings = GetControlKindSettings(run);
      // The runner executable, its arguments and its working directory are launched as a
      // standalone process without a window, on the profiler engine mapped from the test's CLR
      // engine.
      var argument = new StandaloneArgument
      {
        ClrEngine = ToProfilerEngine(clrEngine),
        FileName = runnerPath.FullPath,
        Arguments = runnerCommandLineArgs,
        CreateNoWindow = true,
        WorkingDirectory = workingDirectory.FullPath
      };
      var ideProfilingConfiguration = BuildUnitTestProfilingConfiguration(
        argument, controlKindSettings, additionalEnvironment, chainProfiler);

      return BuildProfilingTask(ideProfilingConfiguration, run.GetData(ourEditedProfileConfiguration));
    }


    /// <summary>
    /// Translates the unit-testing engine enum to the profiler's; any value other than the four
    /// mapped ones throws ArgumentOutOfRangeException.
    /// </summary>
    private ProfilerClrEngine ToProfilerEngine(ClrEngine engine)
    {
      switch (engine)
      {
        case ClrEngine.Mono: return ProfilerClrEngine.Mono;
        case ClrEngine.NetClassic: return ProfilerClrEngine.Net;
        case ClrEngine.DotNetCore: return ProfilerClrEngine.Core;
        case ClrEngine.NetStandard: return ProfilerClrEngine.NetStandard;
        default: throw new ArgumentOutOfRangeException(nameof(engine), engine, null);
      }
    }

    /// <summary>
    /// On Windows every engine passes, and NetStandard passes everywhere. Elsewhere only Mono
    /// passes, or DotNetCore with a major version of 2 or more, whose version NotNull asserts is
    /// present. Example: on Linux, DotNetCore 3.1 passes since 3 &gt;= 2, while NetClassic fails
    /// and gets the message.
    /// </summary>
    private static bool ClrEngineIsSupported(ClrEngine clrEngine, [CanBeNull] Version? netCoreAppVersion,
      out string? notSupportedMessage)
    {
      notSupportedMessage = null;
      // all fine
      if (PlatformUtil.IsRunningUnderWindows || clrEngine == ClrEngine.NetStandard)
        return true;

      if (clrEngine == ClrEngine.Mono)
        return true;
      if (clrEngine == ClrEngine.DotNetCore && netCoreAppVersion.NotNull().Major >= 2)
        return true;

      notSupportedMessage = "Only Mono and NetCore 2.0 or more profiling is supported by dotTrace";
      return false;
    }

    private static IdeProfilingConfiguration BuildUnitTestProfilingConfiguration(
      IArgument argument,
      ControlKindSettings? controlKindSettings,
      IDictionary<string, string> additionalEnvironment,
      ChainCoreInfo chainProfiler)
    {
      // Null control kind settings pass null for both the control kind and the remote end point.
      return IdeProfilingConfiguration.CreateUnitTestConfiguration(argument, controlKindSettings?.ControlKind,
        controlKindSettings?.RemoteEndPoint, additionalEnvironment, chainProfiler);
    }

    /// <summary>
    /// Needs the configuration prepared in PrepareForRunCore; without it the result is a faulted
    /// task and the signal is never touched.
    /// </summary>
    private Task<IMeasureProfilingInstance?> BuildProfilingTask(IdeProfilingConfiguration configuration,
      [CanBeNull] ProfileConfiguration editedByUserConfiguration)
    {
      if (editedByUserConfiguration == null)
      {
        var source = new TaskCompletionSource<IMeasureProfilingInstance?>();
        source.SetException(new InvalidOperationException("Not empty configuration is expected"));
        return source.Task;
      }

      // The wait task has to start on the main thread.
      var run = Launch;
      // Runs on the main guard scheduler under the launch lifetime. The lifetime is checked before
      // and after awaiting the signal, so a run ended while queued is cancelled instead of
      // profiled.
      var waitingTask = myThreading.Tasks.StartNew(run.Lifetime, Scheduling.MainGuard,
        async () =>
        {
          if (!run.Lifetime.IsAlive)
            throw new OperationCanceledException();

          Logger.Trace("Enter waiting for event queue");
          await mySignal.WaitAsync();
          Logger.Trace("Leaving waiting for event queue");
          if (!run.Lifetime.IsAlive)
            throw new OperationCanceledException();
        });

      // Builds the final profile configuration from the prepared one and this run's IDE
      // configuration. Reading myActiveSession.Value here creates the shared session on the first
      // run, and a null session or ended lifetime cancels.
      var configurationTask = waitingTask.ContinueWith(
        waitTask =>
        {
          Logger.Trace("Preparing configuration");
          if (waitTask.Exception != null)
            throw waitTask.Exception;

          if (myActiveSession.Value == null || !run.Lifetime.IsAlive)
            throw new OperationCanceledException();

          Logger.Trace("Configuration ready");

          return myConfigurationManager.BuildProfileConfiguration(
            ConfigurationSource.UnitTestPerformance, editedByUserConfiguration, configuration);
        }, myShellLocks.Tasks.GuardedMainThreadScheduler);

      // Starts profiling in the shared session and registers a results handler, bound to the run
      // lifetime, that releases the signal when profiling reports results. Only after that release
      // can the next queued run pass its wait.
      var resultTask = configurationTask.ContinueWith(
        configTask =>
        {
          try
          {
            Logger.Trace("Running profiler");

            if (configTask.Exception != null)
              throw configTask.Exception;

            if (!configTask.IsCompleted)
              throw new OperationCanceledException();

            if (!run.Lifetime.IsAlive)
              throw new OperationCanceledException();

            Logger.Trace("Extracting configuration");

            var profileConfiguration = configTask.Result;

            Logger.Trace("Creating profile instance");

            var session = myActiveSession.Value.StartProfiling(profileConfiguration);
            if (session == null || !run.Lifetime.IsAlive)
              throw new OperationCanceledException();

            Logger.Trace("Adding profiling finished handler");

            session.AddProfilerResultsHandler(
              run.Lifetime,
              new DelegateResultHandler(null, null, null, null, null,
                getter =>
                {
                  Logger.Trace("Releasing signal (profilingFinished)");
                  mySignal.Release();
                }));

            return session;
          }
          catch
          {
            Logger.Trace("Releasing signal (catch)");
            mySignal.Release();
            throw;
          }
        }, myShellLocks.Tasks.GuardedMainThreadScheduler);

      return resultTask;
    }

    /// <summary>
    /// Metro tests are profiled by package name, with no extra environment and no chained profiler,
    /// and then follow the same queued path as standalone runners.
    /// </summary>
    protected override Task<IMeasureProfilingInstance?> StartMetroTestsProfiling(IUnitTestRun run,
      string packageFullName)
    {
      var controlKindSettings = GetControlKindSettings(run);
      var argument = new MetroArgument()
      {
        PackageFullName = packageFullName
      };
      var ideProfilingConfiguration =
        BuildUnitTestProfilingConfiguration(argument, controlKindSettings, EmptyDictionary<string, string>.Instance,
          null);
      return BuildProfilingTask(ideProfilingConfiguration, run.GetData(ourEditedProfileConfiguration));
    }
  }
}
