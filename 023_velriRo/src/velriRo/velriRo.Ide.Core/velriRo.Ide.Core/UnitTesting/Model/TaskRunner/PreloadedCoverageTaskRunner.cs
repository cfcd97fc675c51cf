/*
 * Starts a test task runner process under the coverage profiler before any run exists, and hands
 * the process to a run once both sides are ready. The constructor builds a coverage configuration
 * whose command line carries a fresh Id, registers HandleAgentConnectedEvent with the interceptor,
 * and starts profiling with this object as the results handler. The agent's connection, which
 * supplies the remote channel, and BindWithRun, which supplies the run id, can arrive in either
 * order. Each stores its value under mySyncObject, and whichever of the two takes the lock second
 * calls ContinueRun. myLifetimeDefinition scopes the listener and the symbol directory.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Environment;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.Lifetimes;
using JetBrains.ProfilingInstance;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.Util;
using JetBrains.Util.Logging;
using JetBrains.velriRo.ClientCore.ProfilerLauncher.Model.Interface;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model
{
  internal class PreloadedCoverageTaskRunner : IPreloadedCoverageTaskRunner, IProfilerResultsHandler
  {
    private readonly TaskRunnerAgentEventsListenerInterceptor myAgentEventsListenerInterceptor;
    private readonly ILogger myLogger;
    /// <summary>
    /// Terminated in OnProfilingFinished or when the constructor throws; BindWithRun checks whether
    /// its lifetime is still alive.
    /// </summary>
    private readonly LifetimeDefinition myLifetimeDefinition;
    private readonly object mySyncObject = new object();
    /// <summary>
    /// This field and myRemoteChannel are written only under mySyncObject, so each side sees the
    /// other's value if it was stored first.
    /// </summary>
    private string myBoundRunId;
    private IRemoteChannel myRemoteChannel;

    public PreloadedCoverageTaskRunner(
      [NotNull] PreloadedCoverageTaskRunnerConfiguration runnerConfiguration,
      [NotNull] ITaskRunner taskRunner,
      [NotNull] IConfigurationFactory coverageConfigurationFactory,
      TaskRunnerAgentEventsListenerInterceptor agentEventsListenerInterceptor,
      [NotNull] IProfilerLauncher profilerLauncher,
      [NotNull] string logFolder)
    {
      myAgentEventsListenerInterceptor = agentEventsListenerInterceptor;
      myLogger = Logger.GetLogger(GetType());
      myLifetimeDefinition = Lifetime.Define(Lifetime.Eternal);

      // Id must be set before SymbolSearchPath and CreateCoverageConfiguration, which both read
      // it. The listener is registered before profiling starts, so a connection that arrives as
      // soon as the process starts still reaches HandleAgentConnectedEvent.
      try
      {
        Id = Guid.NewGuid().ToString();
        agentEventsListenerInterceptor.AddListener(myLifetimeDefinition.Lifetime, HandleAgentConnectedEvent);
        SymbolSearchPath = TemporaryDirectoriesHelper.CreateTemporaryDirectory(
          myLifetimeDefinition.Lifetime, RelativePath.Empty.Combine("CoverageSymbolsCache").Combine(Id));
        var coverageConfiguration = CreateCoverageConfiguration(taskRunner, coverageConfigurationFactory, runnerConfiguration, logFolder);
        ProfilingInstance = profilerLauncher.StartProfiling(coverageConfiguration, this, null, null, null);

        myLogger.Info("Created preloaded task runner {0}. Process Id: {1}", Id, ProfilingInstance.ProcessId);
      }
      catch (Exception)
      {
        // On failure, terminating detaches the listener and ends the temporary directory's
        // lifetime; the original exception is then rethrown.
        myLifetimeDefinition.Terminate();
        throw;
      }
    }

    public IMeasureProfilingInstance ProfilingInstance { get; }

    public string SymbolSearchPath { get; }

    public string Id { get; }

    public void BindWithRun(string runId)
    {
      // Once profiling has finished or construction has failed, the lifetime is dead and binding
      // is refused.
      if (!myLifetimeDefinition.Lifetime.IsAlive)
      {
        throw new ApplicationException("Test runner process is already stopped");
      }

      myLogger.Info("Bind preloaded task runner {0} with run {1}", Id, runId);

      lock (mySyncObject)
      {
        myBoundRunId = runId;
        // With no channel yet, HandleAgentConnectedEvent continues the run with the stored id when
        // the agent connects.
        if (myRemoteChannel == null) return;
      }

      // ContinueRun is called after the lock is released.
      myAgentEventsListenerInterceptor.ContinueRun(runId, myRemoteChannel);
    }

    private ICoverageConfiguration CreateCoverageConfiguration(
      [NotNull] ITaskRunner taskRunner,
      [NotNull] IConfigurationFactory coverageConfigurationFactory,
      [NotNull] PreloadedCoverageTaskRunnerConfiguration runnerConfiguration,
      [NotNull] string logFolder)
    {
      var configuration = coverageConfigurationFactory.CreateConfiguration(ConfigurationContext.Unknown);
      var exePath = taskRunner.GetExecutablePath(runnerConfiguration.TargetFrameworkId, runnerConfiguration.TargetPlatform, PlatformMonoPreference.NoMono);
      // Id is passed on the runner's command line, and HandleAgentConnectedEvent compares the id
      // reported on connection against it.
      var cmdArgs = taskRunner.GetCommandLineArgs(runnerConfiguration.TargetFrameworkId, Id, logFolder);
      var workingDirectory = taskRunner.GetWorkingDirectory(runnerConfiguration.TargetFrameworkId, runnerConfiguration.TargetPlatform, PlatformMonoPreference.NoMono);
      configuration.SetStandaloneArgument(exePath.FullPath, cmdArgs, workingDirectory.FullPath, true, null, true, false, false);
      configuration.SetControlKindSettings(Profiler.Configuration.Options.ControlKind.HostControl, null);
      configuration.SetFinishProfilingAutomaticallyTimeout(1);

      // All search policies are switched off, so the per-runner temporary directory is the only
      // symbol path given.
      configuration.SetSymbolSearchPolicy(false, false, false);
      configuration.SetSymbolSearchPaths(new[] { SymbolSearchPath });

      configuration.SetAttributeFilters(runnerConfiguration.AttributeFilters);
      configuration.SetFilters(runnerConfiguration.CoverageFilters);

      configuration.SetUseNativeImages(runnerConfiguration.UseNgenImages);

      configuration.SetMethodRegionsGathering(false);

      if (runnerConfiguration.AdditionalEnvironment is not null)
      {
        // ToDictionary throws ArgumentException when two entries share a name in Item1. That
        // exception leaves the constructor through its catch block, which terminates the lifetime.
        configuration.SetAdditionalEnvironmentVariables(runnerConfiguration.AdditionalEnvironment.ToDictionary(
          ev => ev.Item1, ev => ev.Item2));
      }

      return configuration;
    }

    private bool HandleAgentConnectedEvent(string connectedId, IRemoteChannel remoteChannel)
    {
      // Connections from other runners' agents return false and leave this runner's state
      // untouched.
      if (connectedId != Id) return false;

      lock (mySyncObject)
      {
        myRemoteChannel = remoteChannel;
        // A null or empty run id counts as not yet bound, so the channel is stored and BindWithRun
        // will continue the run later.
        if (string.IsNullOrEmpty(myBoundRunId)) return true;
      }

      myAgentEventsListenerInterceptor.ContinueRun(myBoundRunId, remoteChannel);

      return true;
    }

#pragma warning disable 649
    public void OnHostAlert(Profiler.Profile.AlertEventArgs args)
    {
    }

    public void OnCoreAlert(Profiler.Profile.AlertEventArgs args, int processId, string executable)
    {
    }

    public void OnCoreConnected(Profiler.Identities.CoreIdentity coreIdentity, Profiler.Host.ProfileeProcessInfo profileeProcessInfo)
    {
    }

    public void OnLogDone(Profiler.Profile.LogDoneEventArgs args, Profiler.Host.ProfileeProcessInfo processInfo)
    {
    }

    public void OnSnapshotDone(Profiler.Profile.SnapshotDoneEventArgs args, Profiler.Host.ProfileeProcessInfo processInfo)
    {
    }

    public void OnProfilingFinished(ExitCodeGetter exitCodeGetter)
    {
      // After this, BindWithRun throws and the agent listener is detached.
      myLogger.Info("Preloaded task runner finished: {0}", Id);
      myLifetimeDefinition.Terminate();
    }
#pragma warning restore
  }
}
