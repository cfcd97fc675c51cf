/*
 * Opens the cumulative coverage snapshot for the solution and reports through LoadingFinished when
 * that attempt has ended. At startup, a background task checks for the snapshot folder and, only
 * if it exists, asks the controller to bind a workspace. Every binding, whoever causes it, runs
 * LoadCumulativeSnapshot, which opens or creates the index file, recreates the snapshot after a
 * failed open, and sets LoadingFinished once the snapshot container appears. LoadingFinished is
 * also set when the folder is missing or when binding or loading does not succeed.
 */
using JetBrains.Application;
using JetBrains.Application.BuildScript;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Diagnostics;
using JetBrains.velriRo.ClientCore.Workspaces.Model.Interface;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.velriRo.Ide.Core.Workspaces.Model.Interface;
using JetBrains.velriRo.Shared.LightContainer;
using JetBrains.velriRo.Shared.Logging;
using JetBrains.velriRo.Shared.Tasks;
using JetBrains.velriRo.Workspace;
using JetBrains.velriRo.Workspace.Contract.Infrastructure;
using JetBrains.velriRo.Workspace.Contract.WorkspaceCore;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Caches;
using JetBrains.Util;
using JetBrains.Util.Extension;
using JetBrains.Util.Logging;
using TaskScheduler = System.Threading.Tasks.TaskScheduler;
using System.Threading.Tasks;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.SolutionCoverage
{
  [SolutionComponent]
  internal class SolutionCoverageWorkspaceInitializer : ISnapshotsLoader
  {
    private readonly Lifetime myLifetime;
    private readonly ISolutionCoverageWorkspaceController mySolutionCoverageWorkspaceController;
    private readonly IWorkspaceFactory myWorkspaceFactory;
    private readonly ISolutionCoverageNotificationsSink mySolutionCoverageNotificationsSink;
    private readonly ISolutionCoverageDataLocationProvider mySolutionCoverageDataLocationProvider;
    private readonly IThreading myThreading;
    private readonly ILogger myLogger;

    public SolutionCoverageWorkspaceInitializer(
      Lifetime lifetime,
      ISolutionCoverageWorkspaceController solutionCoverageWorkspaceController,
      IWorkspaceFactory workspaceFactory,
      ISolutionCoverageNotificationsSink solutionCoverageNotificationsSink,
      ISolutionCoverageDataLocationProvider solutionCoverageDataLocationProvider,
      IThreading threading,
      ILogger logger)
    {
      myLifetime = lifetime;
      mySolutionCoverageWorkspaceController = solutionCoverageWorkspaceController;
      myWorkspaceFactory = workspaceFactory;
      mySolutionCoverageNotificationsSink = solutionCoverageNotificationsSink;
      mySolutionCoverageDataLocationProvider = solutionCoverageDataLocationProvider;
      myThreading = threading;
      myLogger = logger;
      LoadingFinished = new Property<bool>(lifetime, "SolutionCoverageWorkspaceInitializer.LoadingFinished");
      solutionCoverageWorkspaceController.BoundToWorkspace.Advise(lifetime, LoadCumulativeSnapshot);
      // Initialize runs as a free-threaded task under the component lifetime, so the disk check is
      // not done in the constructor.
      threading.Tasks.StartNew(lifetime, Scheduling.FreeThreaded, Initialize);
    }

    private const string SnapshotSubdirectory = "Snapshot";
    private const string SnapshotName = "snapshot.utdcvr";

    private void Initialize()
    {
      var snapshotDirectory = mySolutionCoverageDataLocationProvider.GetDirectory() / SnapshotSubdirectory;
      if (!snapshotDirectory.ExistsDirectory)
      {
        LoadingFinished.Value = true;
        return;
      }
      var createWorkspaceTask = mySolutionCoverageWorkspaceController.BindToWorkspaceAsync(myWorkspaceFactory);
      // On success, LoadingFinished is left to LoadCumulativeSnapshot, which the binding triggers.
      // A faulted or canceled binding sets it here on the guarded main thread scheduler.
      createWorkspaceTask.ContinueWith(_ => LoadingFinished.Value = true, myLifetime, TaskContinuationOptions.NotOnRanToCompletion, myThreading.Tasks.GuardedMainThreadScheduler);
      createWorkspaceTask.LogOnFaulted(myLogger);
    }

    private void LoadCumulativeSnapshot(IWorkspace workspace)
    {
      var workspaceSnapshotManager = workspace.GetComponent<IWorkspaceSnapshotManager>();
      workspaceSnapshotManager.SnapshotPersistenceMode.Value = SnapshotPersistenceMode.OnWorkspaceClosed;

      var snapshotDirectory = mySolutionCoverageDataLocationProvider.GetDirectory() / SnapshotSubdirectory;
      // Binding can come from callers other than Initialize, so the folder may be missing here and
      // is created before the index file path is used.
      if (!snapshotDirectory.ExistsDirectory)
        snapshotDirectory.CreateDirectory();

      var snapshotIndexFile = snapshotDirectory / SnapshotName;
      var snapshotExists = snapshotIndexFile.ExistsFile;
      // The create flag is true only when the index file is absent, so an existing snapshot is
      // opened rather than replaced.
      var loadSnapshotTask = workspaceSnapshotManager.OpenOrCreateCumulativeSnapshotAsync(snapshotIndexFile.FullPath, !snapshotExists, NullProgressId.Instance)
        .ContinueWith(t =>
        {
          // A canceled open skips this continuation under NotOnCanceled, which leaves
          // loadSnapshotTask canceled; a successful open needs no further work.
          if (t.Status == TaskStatus.RanToCompletion)
            return;
          // A failed fresh creation has no fallback, and rethrowing its exception faults
          // loadSnapshotTask.
          if (!snapshotExists)
          {
            myLogger.Info("Failed to create a new cumulative coverage snapshot: {0}", snapshotIndexFile.FullPath);
            throw Assertion.NotNull(t.Exception);
          }

          myLogger.Info("Failed to open an existing cumulative coverage snapshot: {0}", snapshotIndexFile.FullPath);
          myLogger.LogAggregatedException(t.Exception);
          // An existing snapshot that failed to open is discarded: the folder's contents are
          // deleted and a new snapshot is created in its place.
          snapshotDirectory.DeleteChildren();
          workspaceSnapshotManager.OpenOrCreateCumulativeSnapshotAsync(snapshotIndexFile.FullPath, true, NullProgressId.Instance).AttachToParentWithExceptionPropagation();
        }, workspace.Lifetime, TaskContinuationOptions.NotOnCanceled, myThreading.Tasks.Scheduler);
      loadSnapshotTask.LogOnFaulted(myLogger);
      loadSnapshotTask.ContinueWith(
        t =>
        {
          // Faulted or canceled loading ends the wait at once, so LoadingFinished does not stay
          // false.
          if (t.Status != System.Threading.Tasks.TaskStatus.RanToCompletion)
          {
            LoadingFinished.Value = true;
            return;
          }

          // A child lifetime of the workspace is terminated at the first non-null snapshot
          // container, so the handler runs once. The child also ends if the workspace closes
          // first, and then LoadingFinished is not set here.
          var waitForSnapshotContainerLifetimeDef = Lifetime.Define(workspace.Lifetime);
          workspace.SnapshotContainer.WhenNotNull(
            waitForSnapshotContainerLifetimeDef.Lifetime, (_, __) =>
            {
              waitForSnapshotContainerLifetimeDef.Terminate();
              LoadingFinished.Value = true;
            });
        }, workspace.Lifetime, TaskContinuationOptions.None, myThreading.Tasks.GuardedMainThreadScheduler);
      mySolutionCoverageNotificationsSink.AddOperationNotification("Loading snapshot", loadSnapshotTask);
    }

    public IProperty<bool> LoadingFinished { get; }
  }
}
