using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Application;
using JetBrains.Application.Processes;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.Common.UnitTesting.HostController;
using JetBrains.DataFlow;
using JetBrains.Metadata.Access;
using JetBrains.Profiler.Configuration.Options;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.Identities;
using JetBrains.Profiler.Profile;
using JetBrains.ProfilingInstance;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.Util;
using JetBrains.Util.Dotnet.TargetFrameworkIds;
using JetBrains.velriRo.ClientCore.ProfilerLauncher.Model.Interface;
using JetBrains.velriRo.ClientCore.Workspaces.Model.Interface;
using JetBrains.velriRo.DataAccess.SnapshotCore.Dal.Interface;
using JetBrains.velriRo.Ide.Core.EvaluationTracker.Model.Interface;
using JetBrains.velriRo.Ide.Core.Filtering.Model.Interface;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.HostProvider;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.velriRo.Shared.LightContainer;
using JetBrains.velriRo.Workspace;
using JetBrains.velriRo.Workspace.Contract.Infrastructure;
using JetBrains.velriRo.Workspace.Contract.UnitTesting;

namespace JetBrains.velriRo.Ide.Core.EvaluationTracker.Model.Interface
{
  /// <summary>Tells whether the product may run (its evaluation, licence): here nothing is checked beyond the host's own.</summary>
  public interface IEvaluationTrackerFacade
  {
    /// <summary>Tells that a feature was used (for the evaluation's count of use).</summary>
    void FireEntityUsedSignal();
  }

  /// <summary>
  /// One per shell; it counts nothing, so uses of features cost nothing here.
  /// </summary>
  [ShellComponent]
  public class EvaluationTrackerFacade : IEvaluationTrackerFacade
  {
    public void FireEntityUsedSignal() { }
  }
}

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface
{
  /// <summary>The tests that the groups of a run's snapshot measured, by the groups' raw names.</summary>
  public interface IUnitTestSessionSnapshotGroupsInfoProvider
  {
    /// <summary>
    /// A key is a raw group name, with the persistent ids of the tests that group ran.
    /// </summary>
    IReadOnlyDictionary<string, UnitTestPersistentElementId[]> GetRawSnapshotGroupNamesToElementIdsMap(IUnitTestRun run);
  }
}

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model
{
  /// <summary>A test runner started under coverage before its run, bound to the run when it comes.</summary>
  internal interface IPreloadedCoverageTaskRunner
  {
    string Id { get; }
    string SymbolSearchPath { get; }
    IMeasureProfilingInstance ProfilingInstance { get; }
    /// <summary>
    /// Called once the run for this preloaded runner is known, with that run's id.
    /// </summary>
    void BindWithRun(string runId);
  }

  internal interface IPreloadedCoverageTaskRunnersPool
  {
    Task<IPreloadedCoverageTaskRunner> GetRunner(TargetFrameworkId targetFrameworkId, TargetPlatform targetPlatform);
  }

  /// <summary>Sets a part of the preloaded runners' configuration; asks for them to be made again when it changes.</summary>
  internal interface IPreloadedCoverageTaskRunnerConfigurator
  {
    ISimpleSignal ReconfigurationRequired { get; }
    /// <summary>
    /// Adds this configurator's part to the configuration the preloaded runners are started with.
    /// </summary>
    void AdjustConfiguration(PreloadedCoverageTaskRunnerConfiguration runnerConfiguration);
  }

  /// <summary>The runtimes the solution's tests need runners for.</summary>
  internal interface ISolutionRuntimeEnvironmentsDetector
  {
    IEnumerable<TaskRunnerRuntimeEnvironment> GetRuntimeEnvironments(CancellationToken cancellationToken);
    ISimpleSignal RuntimeEnvironmentsChanged { get; }
  }
}

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.HostProvider
{
  public interface ICoverageHostProvider : IHostProvider, IHostProviderDescriptor { }

  /// <summary>Takes the coverage of the runs it applies to, which its own process measures (the Rider plug-in's: Unity's
  /// editor under coverage runs them).</summary>
  public interface ICoverageTaskRunnerHostControllerExtension
  {
    bool IsApplicable(IUnitTestRun run);
    /// <summary>The host's side that the run's test runner loads.</summary>
    ClientControllerInfo ClientControllerInfo { get; }
    Task PrepareForRun(IUnitTestRun run);
    Task CleanupAfterRun(IUnitTestRun run);
    void Cancel(IUnitTestRun run);
  }
}

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.HostProvider
{
  /// <summary>Runs a launch's tests under coverage: each test of a run by itself (the runner measures a whole process), its
  /// snapshot added to the solution's cumulative snapshot as that test's coverage, its result to the session's.</summary>
  internal class CoverageTaskRunnerHostController : ITaskRunnerHostController
  {
    private readonly ILogger myLogger;
    private readonly IUnitTestLaunch myLaunch;
    private readonly IUnitTestingFiltersProvider myFiltersProvider;
    private readonly ISolutionCoverageWorkspaceController myWorkspaceController;
    private readonly ISolutionCoverageEvents mySolutionCoverageEvents;
    private readonly IUnitTestSessionNotificationSinksRegistry mySinksRegistry;
    private readonly IUnitTestSessionSnapshotGroupsInfoProvider myGroupsInfoProvider;
    private readonly IWorkspaceFactory myWorkspaceFactory;
    private readonly IConfigurationFactory myConfigurationFactory;
    private readonly IProfilerLauncher myProfilerLauncher;
    private readonly ICoverageHostControllerDebugModeOptions myDebugModeOptions;
    private readonly ICoverageSnapshotManager mySnapshotManager;
    private readonly IEnumerable<ICoverageTaskRunnerHostControllerExtension> myExtensions;

    public CoverageTaskRunnerHostController(string hostId, ILogger logger, IUnitTestLaunch launch, IUnitTestingFiltersProvider filtersProvider,
      ISolutionCoverageWorkspaceController workspaceController, ISolutionCoverageEvents solutionCoverageEvents,
      ISolutionCoverageThreading solutionCoverageThreading, IUnitTestSessionNotificationSinksRegistry sinksRegistry,
      IUnitTestSessionSnapshotGroupsInfoProvider groupsInfoProvider, IWorkspaceFactory workspaceFactory,
      IEvaluationTrackerFacade evaluationTrackerFacade, IConfigurationFactory configurationFactory, IConfiguratorFacade configuratorFacade,
      IProfilerLauncher profilerLauncher, IPreloadedCoverageTaskRunnersPool preloadedTaskRunnersPool, IControlKindProvider controlKindProvider,
      IContextBoundSettingsStore settingsStore, ICoverageHostControllerDebugModeOptions debugModeOptions, ICoverageSnapshotManager snapshotManager,
      ISolutionProcessStartInfoPatcher patcher, IEnumerable<ICoverageTaskRunnerHostControllerExtension> extensions, IThreading threading)
    {
      HostId = hostId;
      myLogger = logger;
      myLaunch = launch;
      myFiltersProvider = filtersProvider;
      myWorkspaceController = workspaceController;
      mySolutionCoverageEvents = solutionCoverageEvents;
      mySinksRegistry = sinksRegistry;
      myGroupsInfoProvider = groupsInfoProvider;
      myWorkspaceFactory = workspaceFactory;
      myConfigurationFactory = configurationFactory;
      myProfilerLauncher = profilerLauncher;
      myDebugModeOptions = debugModeOptions;
      mySnapshotManager = snapshotManager;
      myExtensions = extensions;
    }

    public string HostId { get; }

    /// <summary>The solution's workspace is opened, if it is not, to take the coverage in.</summary>
    public async Task PrepareForRun(IUnitTestRun run)
    {
      // The empty action only tests whether a workspace is bound; false means none is, so one is
      // bound.
      if (!myWorkspaceController.TryExecuteWithWorkspace(_ => { }))
        await myWorkspaceController.BindToWorkspaceAsync(myWorkspaceFactory);
      // Fired for every run, whether or not an extension takes it.
      mySolutionCoverageEvents.CoverageStarted.Fire();
      var extension = GetExtension(run);
      if (extension == null) return;
      // its preparation ends with the launch, an aborted one too
      myLaunch.Lifetime.OnTermination(() => extension.Cancel(run));
      await extension.PrepareForRun(run);
    }

    /// <summary>
    /// The first extension that applies wins, so the order of the extensions matters.
    /// </summary>
    private ICoverageTaskRunnerHostControllerExtension GetExtension(IUnitTestRun run) => myExtensions.FirstOrDefault(extension => extension.IsApplicable(run));

    /// <summary>
    /// Null when no extension takes the run.
    /// </summary>
    public ClientControllerInfo GetClientControllerInfo(IUnitTestRun run) => GetExtension(run)?.ClientControllerInfo;

    /// <summary>A run that an extension takes runs as its strategy runs it (Unity's: in the editor), the extension then
    /// cleaning up after it.</summary>
    public async Task RunAsync(IUnitTestRun run)
    {
      var extension = GetExtension(run);
      if (extension != null)
      {
        try
        {
          await run.RunStrategy.Run(run);
        }
        finally
        {
          // Cleanup runs even when the strategy throws.
          await extension.CleanupAfterRun(run);
        }
        return;
      }

      var sink = mySinksRegistry.GetOrCreateNotificationsSink(myLaunch.Session);
      var results = myLaunch.Solution.GetComponent<IUnitTestResultManager>();
      var output = run.Project.GetOutputFilePath(run.TargetFrameworkId).Directory;
      // Each group runs as its own profiled dotnet test process, so each snapshot holds that
      // group's coverage alone.
      foreach (var group in myGroupsInfoProvider.GetRawSnapshotGroupNamesToElementIdsMap(run))
      {
        var configuration = myConfigurationFactory.CreateConfiguration(ConfigurationContext.Unknown);
        // --no-build means the project must already be built. With no short framework id, the
        // output folder's name stands in.
        configuration.SetStandaloneArgument("dotnet", $"test \"{run.Project.ProjectFileLocation.FullPath}\" --no-build --framework {run.TargetFrameworkId.TryGetShortIdentifier() ?? output.Name} " +
          $"--filter \"FullyQualifiedName={group.Key}\"", output.FullPath, true, null, true, false, false);
        configuration.SetControlKindSettings(ControlKind.None);
        configuration.SetFilters(myFiltersProvider.GetCoverageFilters());
        configuration.SetAttributeFilters(myFiltersProvider.GetAttributeFilters());

        var handler = new RunResultsHandler();
        myProfilerLauncher.StartProfiling(configuration, handler);
        // Null when the profiler gives no exit code.
        var exitCode = await handler.Finished.Task;
        foreach (var alert in handler.Alerts) sink.AddErrorNotification(alert);
        // One status for the whole group: any non-zero or null exit code marks every test in it
        // failed. Example: one of three failing fails all three.
        var status = exitCode == 0 ? UnitTestStatus.Success : UnitTestStatus.Failed;
        // Only the run's elements whose persistent id is in the group get the result.
        foreach (var element in run.Elements.Where(element => group.Value.Contains(element.Id.ToPersistent())))
          results.SetResult(element, myLaunch.Session, status);
        // Without a snapshot the results stand, but no coverage is added.
        if (handler.Snapshot == null) continue;

        var added = new List<Task>();
        myWorkspaceController.TryExecuteWithWorkspace(workspace =>
        {
          var updater = workspace.GetComponent<ICumulativeSnapshotUpdater>();
          // The same snapshot file is added once per test of the group, each under its own session
          // test id.
          added.AddRange(group.Value.Select(id => updater.AddSnapshotAsync(NullProgressId.Instance, handler.Snapshot.FullPath,
            new UnitTestSessionTestId(myLaunch.Session.Id, id))));
        });
        // The snapshot file must stay until every add has finished reading it.
        await Task.WhenAll(added);
        // Kept only when debug mode asks for intermediate data.
        if (!myDebugModeOptions.KeepIntermediateData)
          mySnapshotManager.TryDelete(new JetBrains.Profiler.Snapshot.Interface.Storage.FileSystemStorageDescriptor(handler.Snapshot));
      }
    }

    private sealed class RunResultsHandler : IProfilerResultsHandler
    {
      /// <summary>
      /// Continuations don't run inline on the profiler's callback thread.
      /// </summary>
      public TaskCompletionSource<int?> Finished { get; } = new TaskCompletionSource<int?>(TaskCreationOptions.RunContinuationsAsynchronously);
      public FileSystemPath Snapshot { get; private set; }
      public List<string> Alerts { get; } = new List<string>();

      public void OnHostAlert(AlertEventArgs args) => Alerts.Add(args.Message);
      public void OnCoreAlert(AlertEventArgs args, int processId, string executable) => Alerts.Add(args.Message);
      public void OnCoreConnected(CoreIdentity coreIdentity, ProfileeProcessInfo profileeProcessInfo) { }
      public void OnLogDone(LogDoneEventArgs args, ProfileeProcessInfo processInfo) { }
      /// <summary>
      /// When several snapshots are done, the last one wins.
      /// </summary>
      public void OnSnapshotDone(SnapshotDoneEventArgs args, ProfileeProcessInfo processInfo) => Snapshot = args.IndexFile;
      /// <summary>
      /// TrySetResult, so a second finish is ignored rather than throwing.
      /// </summary>
      public void OnProfilingFinished(ExitCodeGetter exitCodeGetter) => Finished.TrySetResult(exitCodeGetter());
    }
  }
}

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface
{
  /// <summary>Goes to a test's code in the editor.</summary>
  public interface IUnitTestNavigator
  {
    Task<bool> TryNavigateTo(IUnitTestElement test);
  }
}
