/*
 * Adds coverage to unit-test runs executed inside the Unity Editor and feeds the snapshots Unity
 * returns into the solution's cumulative coverage data. PrepareForRun queues each run behind the
 * previous one. It either connects to a running editor's coverage service or, after the user
 * agrees, restarts the editor with coverage, and then registers the run in a shared table keyed by
 * run id. Snapshot, log and alert callbacks from the coverage controller read that table to map
 * snapshot groups to test elements and to write to each launch's output. CleanupAfterRun drops a
 * run from the table only after a delay, and Cancel ends the lifetime handed to its preparation.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.Diagnostics;
using JetBrains.velriRo.ClientCore.Workspaces.Model.Interface;
using JetBrains.velriRo.DataAccess.SnapshotCore.Dal.Interface;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.HostProvider;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.velriRo.Shared.Logging;
using JetBrains.velriRo.UnityService.Common;
using JetBrains.velriRo.Workspace;
using JetBrains.velriRo.Workspace.Contract.Infrastructure;
using JetBrains.velriRo.Workspace.Contract.UnitTesting;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Profile;
using JetBrains.Profiler.Snapshot.Interface.Storage;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Host.Features.Unity;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.Util;
using JetBrains.Util.Collections;

namespace JetBrains.velriRo.RiderPlugin.Backend.UnitTesting.UnityPlugin;

[SolutionComponent]
internal class RiderCoverageHostControllerUnityExtension : ICoverageTaskRunnerHostControllerExtension,
  IRiderUnityCoverageResultsHandler
{
  /// <summary>
  /// Registers this object as the coverage results handler and subscribes to service disconnects;
  /// both subscriptions end with the component lifetime.
  /// </summary>
  public RiderCoverageHostControllerUnityExtension(Lifetime lifetime, ILogger logger,
    IRiderUnityCoverageController unityCoverageController,
    ISolutionCoverageWorkspaceController solutionCoverageWorkspaceController,
    IWorkspaceFactory workspaceFactory, ISolutionCoverageThreading solutionCoverageThreading,
    ICoverageSnapshotManager coverageSnapshotManager, ICoverageHostControllerDebugModeOptions debugModeOptions,
    IThreading threading, IUnityController unityController)
  {
    myLifetime = lifetime;
    myLogger = logger;
    myUnityCoverageController = unityCoverageController;
    mySolutionCoverageWorkspaceController = solutionCoverageWorkspaceController;
    myWorkspaceFactory = workspaceFactory;
    mySolutionCoverageThreading = solutionCoverageThreading;
    myCoverageSnapshotManager = coverageSnapshotManager;
    myDebugModeOptions = debugModeOptions;
    myThreading = threading;
    myUnityController = unityController;
    myCurrentUnityTestRuns = new Dictionary<string, IUnitTestRun>();

    myUnityCoverageController.AdviseOnCoverageResults(lifetime, this);
    myUnityCoverageController.UnityCoverageServiceDisconnected.Advise(lifetime,
      _ => OnUnityCoverageServiceDisconnected());
  }

  /// <summary>
  /// Only runs whose strategy is the Unity Editor one get this extension.
  /// </summary>
  public bool IsApplicable(IUnitTestRun run) => myUnityController.IsUnityEditorUnitTestRunStrategy(run.RunStrategy);

  public ClientControllerInfo? ClientControllerInfo
  {
    get
    {
      // The controller assembly is located relative to the directory of the assembly holding this
      // class, not the working directory.
      var clientControllerLocation = GetType().Assembly.GetPath().Directory / "UnityTestRunner" /
                                     "ClientControllers" / "Profiler" / "net461" /
                                     "JetBrains.Profiler.UnityTestRunner.ClientControllers.dll";
      return new ClientControllerInfo(clientControllerLocation.FullPath,
        "JetBrains.Profiler.UnityTestRunner.ClientControllers.CoverageUnityTestRunnerClientController");
    }
  }

  public Task PrepareForRun(IUnitTestRun run)
  {
    LifetimeDefinition lifetimeDef;
    // The lock makes reading and replacing the chain tail one step, so two concurrent calls cannot
    // both continue from the same task.
    lock (myStartUnitySync)
    {
      lifetimeDef = new LifetimeDefinition();
      // Stored on the run so Cancel can later terminate this definition and cancel the preparation
      // queued below.
      run.PutData(ourLifetimeDefinitionKey, lifetimeDef);
      // With TaskContinuationOptions.None the next preparation starts even if the previous one
      // faulted. Unwrap makes the returned task finish when PrepareForRunInternal finishes, not
      // when it is merely scheduled.
      myStartUnityTask = myStartUnityTask.ContinueWith(_ =>
        PrepareForRunInternal(lifetimeDef.Lifetime, run), myLifetime, TaskContinuationOptions.None,
        myThreading.Tasks.Scheduler).Unwrap();
    }

    return myStartUnityTask;
  }

  private async Task PrepareForRunInternal(Lifetime lifetime, IUnitTestRun run)
  {
    // There are three paths. If the editor is running and its service connects, the run is only
    // registered. If the editor is running but does not connect, the user is asked, and the editor
    // is closed and restarted. If there is no editor, the user is asked and the editor is started.
    var unityProcessId = myUnityController.TryGetUnityProcessId();
    if (unityProcessId.HasValue)
    {
      var connected = await SaveTestRunIfUnityConnectedAsync(lifetime, run, unityProcessId.Value)
        .ConfigureAwait(false);
      if (connected)
        return;

      // Throws unless the user agreed, so nothing below runs after a refusal.
      ThrowIfDontNeedStartUnity(run);
      await ShutdownUnityIfNeed(lifetime).ConfigureAwait(false);
    }
    else
    {
      ThrowIfDontNeedStartUnity(run);
    }

    await StartUnityAndSaveTestRunAsync(lifetime, run).ConfigureAwait(false);
  }

  /// <summary>
  /// A run that was never registered, for example because its preparation failed or was cancelled,
  /// needs no cleanup.
  /// </summary>
  public Task CleanupAfterRun(IUnitTestRun run)
  {
    var runId = run.Id;
    lock (myCurrentUnityTestRuns)
    {
      if (!myCurrentUnityTestRuns.ContainsKey(runId))
        return Task.CompletedTask;
    }

    // The run stays in the table for 20 seconds, so snapshot and output callbacks arriving shortly
    // after the run ends still find its elements and launch. If myLifetime ends first, the removal
    // does not run.
    Task.Delay(20.Seconds(), myLifetime).ContinueWith(_ =>
    {
      lock (myCurrentUnityTestRuns)
        myCurrentUnityTestRuns.Remove(runId);
    }, myLifetime);

    return Task.CompletedTask;
  }

  /// <summary>
  /// Terminating the definition cancels the lifetime passed to PrepareForRunInternal; a run without
  /// one is ignored.
  /// </summary>
  public void Cancel(IUnitTestRun run) => (run.GetData(ourLifetimeDefinitionKey))?.Terminate();

  public void OnSnapshotDone(FileSystemPath indexFile)
  {
    WriteToAllLaunchesOutputs($"Profiler SnapshotDone event received: {indexFile}", LoggingLevel.INFO);
    // With no registered runs, no group can be matched to an element, so the snapshot is
    // discarded.
    var groupNamesToElementIdsMap = GetSnapshotGroupNamesToElementIdsMap();
    if (groupNamesToElementIdsMap.Count == 0)
    {
      myLogger.Warn("Coverage snapshot received from Unity but no active test runs found");
      TryDeleteSnapshot(indexFile);
      return;
    }

    // Loading runs on the cumulative snapshot scheduler, and only if binding the workspace
    // completed successfully.
    mySolutionCoverageWorkspaceController.BindToWorkspaceAsync(myWorkspaceFactory).ContinueWith(bindTask =>
    {
      var loadingStarted = mySolutionCoverageWorkspaceController.TryExecuteWithWorkspace(workspace =>
      {
        var cumulativeSnapshotUpdater = workspace.GetComponent<ICumulativeSnapshotUpdater>();
        // The map tells the updater which test element each group in the raw snapshot belongs to.
        var loadTask = cumulativeSnapshotUpdater.AddDataFromRawSnapshotsAsync(NullProgressId.Instance,
          new[] { indexFile.FullPath }, string.Empty, groupNamesToElementIdsMap, true);
        // Only faults are logged; successful and cancelled loads are not.
        loadTask.ContinueWith(t => myLogger.LogAggregatedException(t.Exception, false),
          TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled |
          TaskContinuationOptions.ExecuteSynchronously);
        //delete snapshot after loading
        loadTask.ContinueWith(t => { TryDeleteSnapshot(indexFile); }, CancellationToken.None,
          TaskContinuationOptions.None, myThreading.Tasks.Scheduler);
      });
      // When no workspace ran the action, no continuation exists to delete the file later, so it
      // is deleted here.
      if (!loadingStarted)
        TryDeleteSnapshot(indexFile);
    }, myLifetime, TaskContinuationOptions.OnlyOnRanToCompletion,
      mySolutionCoverageThreading.CumulativeSnapshotTasksScheduler);
  }

  public void OnLogDone(FileSystemPath logFile) =>
    WriteToAllLaunchesOutputs($"Profiler LogDone event received: {logFile}", LoggingLevel.INFO);

  public void OnAlert(string message, AlertSeverity severity)
  {
    // WARNING maps to WARN; any other severity is reported as ERROR.
    var logLevel = severity == AlertSeverity.WARNING ? LoggingLevel.WARN : LoggingLevel.ERROR;
    WriteToAllLaunchesOutputs("Profiler message: " + message, logLevel);
  }

  public void OnUnityCoverageServiceDisconnected() =>
    WriteToAllLaunchesOutputs("Unity Editor has been closed", LoggingLevel.ERROR);

  [NotNull]
  private IReadOnlyDictionary<string, UnitTestPersistentElementId[]> GetSnapshotGroupNamesToElementIdsMap()
  {
    // Keys are element ids as strings. If runs A and B both contain element X, one key X remains,
    // holding the entry written last.
    var groupNamesToElementIdsMap = new Dictionary<string, UnitTestPersistentElementId[]>();
    lock (myCurrentUnityTestRuns)
    {
      foreach (var run in myCurrentUnityTestRuns.Values)
      {
        foreach (var element in run.Elements)
          groupNamesToElementIdsMap[element.Id.Id] = new[] { element.Id.ToPersistent() };
      }
    }

    return groupNamesToElementIdsMap;
  }

  private void WriteToAllLaunchesOutputs([NotNull] string message, LoggingLevel logLevel)
  {
    lock (myCurrentUnityTestRuns)
    {
      // With no registered runs there is no launch output, so the message is dropped.
      if (myCurrentUnityTestRuns.Count == 0)
        return;
      var formatted = FormatLaunchOutputMessage(message);
      // Several runs can share a launch, and the set makes each launch get the message once; for
      // example, three runs in two launches give two log lines.
      var launches = new HashSet<string>();
      foreach (var run in myCurrentUnityTestRuns.Values)
      {
        if (launches.Add(run.Launch.Id))
          run.Launch.Output.LogMessage(logLevel, formatted);
      }
    }
  }

  private void TryDeleteSnapshot(FileSystemPath indexFile)
  {
    // Snapshots stay on disk while the debug option for intermediate data is on.
    if (!myDebugModeOptions.KeepIntermediateData)
      myCoverageSnapshotManager.TryDelete(new FileSystemStorageDescriptor(indexFile));
  }

  private Task ShutdownUnityIfNeed(Lifetime lifetime)
  {
    // Re-reads the process id, so an editor that is already gone is not asked to exit.
    return myUnityController.TryGetUnityProcessId() == null
      ? Task.CompletedTask
      : myUnityController.ExitUnityAsync(lifetime, true);
  }

  private async Task<bool> SaveTestRunIfUnityConnectedAsync(Lifetime lifetime, IUnitTestRun run,
    int unityEditorProcessId)
  {
    // The run is registered only after the service connects; from then on, callbacks see it.
    var connected = await myUnityCoverageController.EnsureUnityCoverageServiceIsConnected(lifetime, unityEditorProcessId)
      .ConfigureAwait(false);
    if (connected)
    {
      lock (myCurrentUnityTestRuns)
        myCurrentUnityTestRuns[run.Id] = run;
    }

    return connected;
  }

  private async Task StartUnityAndSaveTestRunAsync(Lifetime lifetime, IUnitTestRun run)
  {
    // The start is requested without awaiting it; the next line waits for a connected editor
    // process id.
    RiderUnityCoverageControllerExtension.StartUnityWithCoverage(myUnityCoverageController, myUnityController, null);
    var connectedEditorProcessId = await myUnityController.WaitConnectedUnityProcessId(lifetime).ConfigureAwait(false);
    await SaveTestRunIfUnityConnectedAsync(lifetime, run, connectedEditorProcessId).ConfigureAwait(false);
  }

  private void ThrowIfDontNeedStartUnity(IUnitTestRun run)
  {
    // Continuous-testing launches never show the dialog, so result stays false and they always
    // throw; for other launches, only a Yes answer avoids the exception.
    var isContinuousTestingLaunch = ContinuousTestingLaunchDetector.IsContinuousTestingLaunch(run.Launch);
    var message = string.Format(StartUnityWithCoverage, myUnityController.GetPresentableUnityVersion());
    var result = false;
    if (!isContinuousTestingLaunch)
      result = MessageBox.ShowYesNo(message, "velriRo");

    if (!result)
      throw new Exception(NotAvailableUnityEditorMessage);
  }

  [NotNull]
  private static string FormatLaunchOutputMessage([NotNull] string message) => "Unity Editor coverage analysis: " + message;

  /// <summary>
  /// Text of the exception thrown when the user declines or the launch is continuous testing.
  /// </summary>
  private const string NotAvailableUnityEditorMessage = "Unable to run code coverage: Unity Editor with Coverage is not running";
  /// <summary>
  /// Format string whose {0} receives the presentable Unity version.
  /// </summary>
  private const string StartUnityWithCoverage = "To run code coverage analysis, you should first run Unity Editor with Coverage. Do you want to Start Unity {0} with Coverage now? ";

  private readonly Lifetime myLifetime;
  private readonly ILogger myLogger;
  private readonly IRiderUnityCoverageController myUnityCoverageController;
  private readonly ISolutionCoverageWorkspaceController mySolutionCoverageWorkspaceController;
  private readonly IWorkspaceFactory myWorkspaceFactory;
  private readonly ISolutionCoverageThreading mySolutionCoverageThreading;
  private readonly ICoverageSnapshotManager myCoverageSnapshotManager;
  private readonly ICoverageHostControllerDebugModeOptions myDebugModeOptions;
  private readonly IThreading myThreading;
  private readonly IUnityController myUnityController;
  /// <summary>
  /// Registered runs keyed by run id; every access locks on this dictionary itself.
  /// </summary>
  private readonly IDictionary<string, IUnitTestRun> myCurrentUnityTestRuns;
  /// <summary>
  /// Guards myStartUnityTask, the tail of the chain that runs preparations one after another.
  /// </summary>
  private readonly object myStartUnitySync = new();
  private Task myStartUnityTask = Task.CompletedTask;

  /// <summary>
  /// Per-run key for the LifetimeDefinition created in PrepareForRun and terminated by Cancel.
  /// </summary>
  private static readonly Key<LifetimeDefinition> ourLifetimeDefinitionKey =
    new($"{nameof(RiderCoverageHostControllerUnityExtension)}.CancellationTokenKey");
}
