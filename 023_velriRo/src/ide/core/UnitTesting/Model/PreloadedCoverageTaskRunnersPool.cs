/*
 * Keeps a pool of coverage task runners started ahead of time, one per target framework and
 * platform pair, so a coverage run can take a runner that is already up. Preloading happens only
 * on Windows, and only while a workspace is bound and the preloaded-runners setting is on. During
 * that time, runtime-environment changes and configurator reconfiguration requests are grouped
 * into one update, which recomputes the wanted configurations and then creates or kills runners to
 * match. GetRunner hands out the pooled runner and at once schedules a replacement under the same
 * configuration. All access to the runner dictionary goes through myLock, and runners are started
 * and killed asynchronously through task continuations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.velriRo.ClientCore.ProfilerLauncher.Model.Interface;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.velriRo.Interactive.Core.Settings.Model.Interface;
using JetBrains.velriRo.Shared.Logging;
using JetBrains.velriRo.Workspace;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Access;
using JetBrains.ProfilingInstance;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.RemoteChannel;
using JetBrains.ReSharper.UnitTestFramework.Strategy;
using JetBrains.Util;
using JetBrains.Util.Collections;
using JetBrains.Util.Concurrency;
using JetBrains.Util.Dotnet.TargetFrameworkIds;
using TargetFrameworkId = JetBrains.Util.Dotnet.TargetFrameworkIds.TargetFrameworkId;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model
{
  [SolutionComponent]
  internal class PreloadedCoverageTaskRunnersPool : IPreloadedCoverageTaskRunnersPool
  {
    private readonly Lifetime myLifetime;
    private readonly ILogger myLogger;
    private readonly ISolutionRuntimeEnvironmentsDetector myRuntimeEnvironmentsDetector;
    private readonly IEnumerable<IPreloadedCoverageTaskRunnerConfigurator> myCoverageTaskRunnerConfigurators;
    private readonly IConfigurationFactory myCoverageConfigurationFactory;
    private readonly IProfilerLauncher myProfilerLauncher;
    private readonly TaskRunnerAgentEventsListenerInterceptor myAgentEventsListenerInterceptor;
    private readonly IUnitTestAgentManager myUnitTestAgentManager;
    private readonly ITaskRunner myTaskRunner;
    private readonly IThreading myThreading;
    private readonly object myLock = new object();
    /// <summary>
    /// Maps each configuration to the task that creates its runner; a task that is still running,
    /// or that failed, still counts as an entry. Guarded by myLock.
    /// </summary>
    private readonly IDictionary<PreloadedCoverageTaskRunnerConfiguration, Task<IPreloadedCoverageTaskRunner>> myRunners;
    /// <summary>
    /// Cancels the pending list update when a newer one starts or the pool is cleared, so a
    /// superseded result is not applied.
    /// </summary>
    private CancellationTokenSource myUpdateRunnersListCts;

    public PreloadedCoverageTaskRunnersPool(Lifetime lifetime,
      ILogger logger,
      ISolutionRuntimeEnvironmentsDetector runtimeEnvironmentsDetector,
      IEnumerable<IPreloadedCoverageTaskRunnerConfigurator> coverageTaskRunnerConfigurators,
      IConfigurationFactory coverageConfigurationFactory,
      IProfilerLauncher profilerLauncher,
      ISolutionCoverageWorkspaceController solutionCoverageWorkspaceController,
      TaskRunnerAgentEventsListenerInterceptor agentEventsListenerInterceptor,
      IUnitTestAgentManager unitTestAgentManager,
      ITaskRunner taskRunner,
      ISettingsStore settingsStore,
      IThreading threading)
    {
      myLifetime = lifetime;
      myLogger = logger;
      myRuntimeEnvironmentsDetector = runtimeEnvironmentsDetector;
      myCoverageTaskRunnerConfigurators = coverageTaskRunnerConfigurators;
      myCoverageConfigurationFactory = coverageConfigurationFactory;
      myProfilerLauncher = profilerLauncher;
      myAgentEventsListenerInterceptor = agentEventsListenerInterceptor;
      myUnitTestAgentManager = unitTestAgentManager;
      myTaskRunner = taskRunner;
      myThreading = threading;

      myRunners = new Dictionary<PreloadedCoverageTaskRunnerConfiguration, Task<IPreloadedCoverageTaskRunner>>();

      // On other platforms nothing is preloaded, and the dictionary stays empty until GetRunner
      // creates runners on demand.
      if (!PlatformUtil.IsRunningUnderWindows)
        return;

      var boundStore = settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide);
      var usePreloadedCoverageTaskRunners =
        boundStore.GetValueProperty(lifetime, (GeneralSettingsKey k) => k.UsePreloadedCoverageTaskRunners);

      solutionCoverageWorkspaceController.BoundToWorkspace.Advise(lifetime, (IWorkspace workspace) =>
      {
        // The inner lifetime lasts while the setting is true and the workspace lives; turning the
        // setting off or unbinding the workspace ends it, which clears the pool.
        usePreloadedCoverageTaskRunners.WhenTrue(workspace.Lifetime, usePreloadedRunnersLifetime =>
        {
          usePreloadedRunnersLifetime.OnTermination(Clear);

          // Notifications arriving within one second are merged into a single
          // OnUpdateRunnersRequired call, e.g. three environment changes in quick succession cause
          // one recomputation.
          var groupingEvent = myThreading.CreateGroupingEvent(usePreloadedRunnersLifetime, "PreloadedCoverageTaskRunnersPool.OnRunnersRestartRequired", 1.Second());
          groupingEvent.Outgoing.Advise(usePreloadedRunnersLifetime, OnUpdateRunnersRequired);

          myRuntimeEnvironmentsDetector
            .RuntimeEnvironmentsChanged
            .FlowInto(usePreloadedRunnersLifetime, groupingEvent.Incoming);

          foreach (var coverageTaskRunnerConfigurator in myCoverageTaskRunnerConfigurators)
          {
            coverageTaskRunnerConfigurator
              .ReconfigurationRequired
              .FlowInto(usePreloadedRunnersLifetime, groupingEvent.Incoming);
          }

          // Fills the pool once right away, without waiting for a change notification.
          myThreading.ExecuteOrQueueEx(usePreloadedRunnersLifetime, "PreloadedCoverageTaskRunnersPool.Initialize", OnUpdateRunnersRequired);
        });
      });
    }

    /// <summary>
    /// Returns the pooled runner for the pair, or starts one now if none is pooled; in both cases a
    /// freshly started runner is stored under the configuration, so each caller takes its runner
    /// out of the pool. On a miss two runners are started: one returned, one kept.
    /// </summary>
    public Task<IPreloadedCoverageTaskRunner> GetRunner(TargetFrameworkId targetFrameworkId, TargetPlatform targetPlatform)
    {
      lock (myLock)
      {
        // Matches only framework and platform, not the configurator adjustments; a miss yields the
        // default pair whose Value is null, which the next check relies on.
        var kvp = myRunners.FirstOrDefault(pair => pair.Key.TargetFrameworkId == targetFrameworkId && pair.Key.TargetPlatform == targetPlatform);

        PreloadedCoverageTaskRunnerConfiguration preloadedTaskRunnerConfiguration;
        Task<IPreloadedCoverageTaskRunner> preloadedTaskRunnerTask;

        if (kvp.Value == null)
        {
          myLogger.Info("Preloaded runner not found for TargetFramework={0}, TargetPlatform={1}. Creating now", targetFrameworkId, targetPlatform);
          // The configuration is built through the configurators so its key equals what an update
          // computes for the same pair.
          preloadedTaskRunnerConfiguration = CreateRunnerConfiguration(targetFrameworkId, targetPlatform);
          preloadedTaskRunnerTask = CreateRunnerAsync(preloadedTaskRunnerConfiguration);
        }
        else
        {
          preloadedTaskRunnerConfiguration = kvp.Key;
          preloadedTaskRunnerTask = kvp.Value;
        }

        // Schedule new preloaded runner for this configuration
        myRunners[preloadedTaskRunnerConfiguration] = CreateRunnerAsync(preloadedTaskRunnerConfiguration);

        return preloadedTaskRunnerTask;
      }
    }

    /// <summary>
    /// Runs when the setting lifetime ends: stops any pending update, then kills the cores of every
    /// runner whose task completed; runners still starting are killed once they finish, and failed
    /// ones have nothing to kill.
    /// </summary>
    private void Clear()
    {
      myUpdateRunnersListCts?.Cancel();
      myUpdateRunnersListCts = null;

      lock (myLock)
      {
        foreach (var runnerTask in myRunners.Values)
        {
          runnerTask.ContinueWith(task => task.Result.ProfilingInstance.KillAllCores(),
            TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        myRunners.Clear();
      }
    }

    /// <summary>
    /// Cancels the previous update and computes the configuration list on the main dispatcher; on
    /// success the list is applied on the guarded main thread scheduler, and a cancellation before
    /// then skips applying it. A failure is only logged.
    /// </summary>
    private void OnUpdateRunnersRequired()
    {
      myUpdateRunnersListCts?.Cancel();
      myUpdateRunnersListCts = new CancellationTokenSource();

      var createRunnersTask = myThreading.Tasks.StartNew(myLifetime, Scheduling.MainDispatcher, () =>
        myRuntimeEnvironmentsDetector
          .GetRuntimeEnvironments(myUpdateRunnersListCts.Token)
          .Select(re => CreateRunnerConfiguration(re.TargetFrameworkId, re.TargetPlatform))
          .ToList());

      createRunnersTask.ContinueWith(t => myLogger.LogAggregatedException(t.Exception, false),
        TaskContinuationOptions.OnlyOnFaulted);
      createRunnersTask.ContinueWith((t, s) => UpdateRunnersList(t.Result),
        null,
        myUpdateRunnersListCts.Token,
        TaskContinuationOptions.OnlyOnRanToCompletion,
        myThreading.Tasks.GuardedMainThreadScheduler);
    }

    /// <summary>
    /// Starts from the framework and platform and lets each configurator, in enumeration order,
    /// adjust the result.
    /// </summary>
    private PreloadedCoverageTaskRunnerConfiguration CreateRunnerConfiguration(TargetFrameworkId targetFrameworkId, TargetPlatform targetPlatform)
    {
      PreloadedCoverageTaskRunnerConfiguration runnerConfiguration = new PreloadedCoverageTaskRunnerConfiguration
      {
        TargetFrameworkId = targetFrameworkId,
        TargetPlatform = targetPlatform
      };
      foreach (var cfg in myCoverageTaskRunnerConfigurators)
        cfg.AdjustConfiguration(runnerConfiguration);
      return runnerConfiguration;
    }

    /// <summary>
    /// Reconciles the pool with the wanted configurations by set difference, relying on
    /// configuration equality for both the set and the dictionary keys. Example: pool {A, B},
    /// available {B, C}: C is started, A is killed and removed, and the log reports 1 created, 1
    /// killed, 2 total.
    /// </summary>
    private void UpdateRunnersList(IEnumerable<PreloadedCoverageTaskRunnerConfiguration> availableConfigurations)
    {
      lock (myLock)
      {
        var runnersCreated = 0;
        var runnersKilled = 0;
        var availableConfigurationsSet = availableConfigurations.ToJetHashSet();

        // Make new runners for new cfgs
        foreach (var cfg in availableConfigurationsSet)
        {
          if (!myRunners.TryGetValue(cfg, out _))
          {
            runnersCreated++;
            myRunners[cfg] = CreateRunnerAsync(cfg);
          }
        }

        // Kill runners for unavailable cfgs
        var currentRunners = myRunners.ToList();
        // Iterates a snapshot because entries are removed from the dictionary inside the loop.
        foreach (var kvp in currentRunners)
        {
          if (!availableConfigurationsSet.Contains(kvp.Key))
          {
            runnersKilled++;
            kvp.Value.ContinueWith(task =>
              {
                var runner = task.Result;
                myLogger.Verbose("Preloaded runner configuration does not exist anymore. Id: {0}, Pid {1}", runner.Id, runner.ProfilingInstance.ProcessId);
                runner.ProfilingInstance.KillAllCores();
              },
              TaskContinuationOptions.OnlyOnRanToCompletion);

            // The entry is removed at once, while the kill waits for the runner task to complete.
            myRunners.Remove(kvp.Key);
          }
        }

        myLogger.Info("Runner list updated: {0} runners created, {1} runners killed. Total runners: {2}", runnersCreated, runnersKilled, myRunners.Count);
      }
    }

    /// <summary>
    /// Builds the runner on the main dispatcher under the pool lifetime; a fault is logged with the
    /// configuration, and the same faulted task is still returned to the caller.
    /// </summary>
    private Task<IPreloadedCoverageTaskRunner> CreateRunnerAsync(PreloadedCoverageTaskRunnerConfiguration runnerConfiguration)
    {
      var taskRunnerTask = myThreading.Tasks.StartNew<IPreloadedCoverageTaskRunner>(myLifetime, Scheduling.MainDispatcher, () =>
        new PreloadedCoverageTaskRunner(
            runnerConfiguration,
            myTaskRunner,
            myCoverageConfigurationFactory,
            myAgentEventsListenerInterceptor,
            myProfilerLauncher,
            myUnitTestAgentManager.GetLoggingFolderInternal()));
      taskRunnerTask.ContinueWith(t =>
        {
          myLogger.Warn("Failed to start preloaded coverage task runner for PlatformVersion={0}, TargetPlatform={1}",
            runnerConfiguration.TargetFrameworkId, runnerConfiguration.TargetPlatform);
          myLogger.LogAggregatedException(t.Exception, true);
        },
        CancellationToken.None,
        TaskContinuationOptions.OnlyOnFaulted,
        myThreading.Tasks.Scheduler);
      return taskRunnerTask;
    }
  }

  /// <summary>
  /// Intercepts agent connection events: registered listeners can claim a run id and its channel
  /// before the base listener handles it.
  /// </summary>
  [SolutionComponent]
  public class TaskRunnerAgentEventsListenerInterceptor : TaskRunnerAgentEventsListener
  {
    private readonly List<Func<string, IRemoteChannel, bool>> myListeners = new List<Func<string, IRemoteChannel, bool>>();
    private readonly object myListenersLock = new object();

    public TaskRunnerAgentEventsListenerInterceptor(Lifetime lifetime) : base(lifetime)
    {
    }

    /// <summary>
    /// Reads the run id from the id attribute and offers it to listeners in registration order; the
    /// first one returning true stops the search and the base handling is skipped. Listeners are
    /// called while the lock is held.
    /// </summary>
    public override void Accept(RemoteTask remoteTask, IDictionary<string, string> attributes, XmlReader reader, IRemoteChannel remoteChannel)
    {
      var runId = attributes["id"];
      lock (myListenersLock)
      {
        if (myListeners.Any(func => func(runId, remoteChannel)))
          return;
      }
      base.Accept(remoteTask, attributes, reader, remoteChannel);
    }

    /// <summary>
    /// The listener stays registered until the given lifetime ends.
    /// </summary>
    public void AddListener(Lifetime lifetime, Func<string, IRemoteChannel, bool> func)
    {
      lock (myListenersLock)
      {
        myListeners.Add(func);
      }
      lifetime.AddAction(() =>
      {
        lock (myListenersLock)
        {
          myListeners.Remove(func);
        }
      });
    }

    /// <summary>
    /// Fires AgentConnected with the new run id and channel, as if that agent had just connected.
    /// </summary>
    public void ContinueRun(string newRunId, IRemoteChannel remoteChannel)
    {
      AgentConnected.Fire(new KeyValuePair<string, IRemoteChannel>(newRunId, remoteChannel));
    }
  }
}
