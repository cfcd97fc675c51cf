/*
 * Extends the base snapshot assemblies synchronizer so projects with an alternate output path feed
 * that path, not the base output files, into the coverage snapshot. Every alternate path found
 * while collecting output files goes into a shared watch set, guarded by locking on the set
 * itself. Adding a path starts a file watch on it. A change or addition to a watched file loads
 * that assembly into the cumulative snapshot on the coverage scheduler, then fires
 * RebuiltAssembliesSynchronized. When the provider reports changed paths, the watch set is emptied
 * and all solution projects are processed again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Application.changes;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.velriRo.ClientCore.Workspaces.Model.Interface;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.Build;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.HostProvider;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.SolutionCoverage;
using JetBrains.velriRo.RiderPlugin.Backend.UnitTesting.Build;
using JetBrains.velriRo.Shared.Logging;
using JetBrains.velriRo.Workspace;
using JetBrains.velriRo.Workspace.Contract.Infrastructure;
using JetBrains.velriRo.Workspace.Contract.UnitTesting;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Features.SolutionBuilders;
using JetBrains.ProjectModel.Tasks;
using JetBrains.ReSharper.Host.Features.UnitTesting;
using JetBrains.Util;

namespace JetBrains.velriRo.RiderPlugin.Backend.UnitTesting.SolutionCoverage
{
  [SolutionComponent]
  internal class RiderSolutionCoverageSnapshotAssembliesSynchronizer :
    SolutionCoverageSnapshotAssembliesSynchronizer
  {
    /// <summary>
    /// Component lifetime; it bounds the continuation that fires RebuiltAssembliesSynchronized,
    /// unlike the per-path watch lifetime.
    /// </summary>
    private readonly Lifetime myLifetime;
    private readonly ILogger myLogger;
    private readonly ISolution mySolution;
    private readonly IUnitTestingFiltersProvider myFiltersProvider;
    private readonly ISolutionCoverageWorkspaceController myWorkspaceController;
    private readonly ISolutionCoverageNotificationsSink mySolutionCoverageNotificationsSink;
    private readonly ISolutionCoverageThreading mySolutionCoverageThreading;
    private readonly IRiderAlternateProjectOutputProvider myAlternateProjectOutputProvider;
    private readonly IShellLocks myShellLocks;
    /// <summary>
    /// Alternate output paths under watch; every access takes a lock on this object, and removing a
    /// path ends its watch lifetime.
    /// </summary>
    private readonly ICollectionEvents<FileSystemPath> myOutputFilesToWatch;

    public RiderSolutionCoverageSnapshotAssembliesSynchronizer(Lifetime lifetime, ILogger logger,
      ISolution solution, ISolutionBuilder solutionBuilder, IUnitTestingFiltersProvider filtersProvider,
      JetBrains.Application.changes.ChangeManager changeManager,
      ISolutionCoverageWorkspaceController workspaceController, ISolutionCoverageEvents solutionCoverageEvents,
      ISolutionCoverageNotificationsSink solutionCoverageNotificationsSink,
      ISolutionCoverageThreading solutionCoverageThreading, ISolutionLoadTasksScheduler solutionLoadTasksScheduler,
      IRiderAlternateProjectOutputProvider alternateProjectOutputProvider,
      RiderBuildRequestInfoGetter buildRequestInfoGetter, IFileSystemTracker fileSystemTracker,
      IShellLocks shellLocks) :
      base(lifetime, logger, solution, solutionBuilder, filtersProvider, changeManager, workspaceController,
        solutionCoverageEvents, solutionCoverageNotificationsSink, solutionCoverageThreading,
        solutionLoadTasksScheduler, buildRequestInfoGetter, shellLocks)
    {
      myLifetime = lifetime;
      myLogger = logger;
      mySolution = solution;
      myFiltersProvider = filtersProvider;
      myWorkspaceController = workspaceController;
      mySolutionCoverageNotificationsSink = solutionCoverageNotificationsSink;
      mySolutionCoverageThreading = solutionCoverageThreading;
      myAlternateProjectOutputProvider = alternateProjectOutputProvider;
      myShellLocks = shellLocks;

      myOutputFilesToWatch =
        new CollectionEvents<FileSystemPath>(lifetime, "RiderSolutionCoverageSnapshotAssembliesSynchronizer.OutputFilesToWatch", new HashSet<FileSystemPath>(), true);
      // Per path, the watch lives for the path's time in the set, so Clear tears down every file
      // subscription at once.
      myOutputFilesToWatch.View(lifetime, (watchLifetime, filePath) =>
      {
        fileSystemTracker.AdviseFileChanges(watchLifetime, filePath, change => OnWatchedOutputFileChanged(watchLifetime, change));
      });

      // Clearing first drops watches on paths that may no longer apply; reprocessing the projects
      // follows.
      myAlternateProjectOutputProvider.PathsChanged.Advise(lifetime, _ =>
      {
        lock (myOutputFilesToWatch)
          myOutputFilesToWatch.Clear();
        ProcessAllSolutionProjects();
      });
    }

    protected override void PrepareWorkspaceWhenSolutionIsLoaded(IWorkspace workspace)
    {
      // The project model is read under the shell read lock; with no project able to have
      // alternate output, the snapshot updater flag is left untouched.
      using (myShellLocks.UsingReadLock())
        if (!mySolution.GetAllProjects().Any(p => myAlternateProjectOutputProvider.ProjectCanHaveAlternateOutput(p)))
          return;

      var cumulativeSnapshotUpdater = workspace.GetComponent<ICumulativeSnapshotUpdater>();
      // Rider project model does not provide marker if project is imported into one IDE or other, or both. For non-imported projects,
      // with TargetFramework file entry reference, we do not inherit all projects properties like TargetFramework. This can lead to incorrect
      // results of coverage analysis because we can not validate correct matching of target framework. Until we figure out a proper way
      // to detect "imported" project files, we ignore that and hope that _other_ IDE has loaded and built "imported" project
      cumulativeSnapshotUpdater.IgnoreTargetFrameworksWhenMatchingModules.Value = true;
    }

    /// <summary>
    /// Splits the projects: alternate paths are used directly and registered for watching, and the
    /// rest go to the base in one call. Example: A has alternate /out/A.dll, B and C have none, so
    /// the result is /out/A.dll plus base(B, C). The base is skipped when every project has an
    /// alternate path. The HashSet removes duplicate paths.
    /// </summary>
    protected override IReadOnlyCollection<FileSystemPath> GetProjectsOutputFiles(
      IEnumerable<IProject> projects)
    {
      var snapshotFiles = new HashSet<FileSystemPath>();
      using (myShellLocks.UsingReadLock())
      {
        var outputFilesProjects = new List<IProject>();
        foreach (var project in projects)
        {
          if (!myAlternateProjectOutputProvider.TryGetProjectOutputFilePath(project, out var alternateOutputFilePath))
          {
            outputFilesProjects.Add(project);
          }
          else
          {
            lock (myOutputFilesToWatch)
            {
              // The check and add run under one lock, so repeated calls for the same path add it
              // only once.
              if (!myOutputFilesToWatch.Contains(alternateOutputFilePath))
                myOutputFilesToWatch.Add(alternateOutputFilePath);
            }
            snapshotFiles.Add(alternateOutputFilePath);
          }
        }

        if (outputFilesProjects.Count > 0)
          snapshotFiles.AddRange(base.GetProjectsOutputFiles(outputFilesProjects));
      }

      return snapshotFiles;
    }

    private void OnWatchedOutputFileChanged(Lifetime watchLifetime, FileSystemChangeDelta change)
    {
      // Only CHANGED and ADDED trigger a reload; deletions and other change types are ignored.
      if (change.ChangeType != FileSystemChangeType.CHANGED && change.ChangeType != FileSystemChangeType.ADDED)
        return;

      // Runs on the cumulative snapshot scheduler, bounded by the path's watch lifetime; Unwrap
      // exposes the inner load task so callers observe the load itself.
      var updateSnapshotTask = myShellLocks.Tasks.Factory.StartNew(() =>
      {
        Task<bool> addDataTask = null;
        // The callback may not run, leaving addDataTask null; that case returns a task carrying
        // OperationCanceledException, not a successful one.
        myWorkspaceController.TryExecuteWithWorkspace(workspace =>
        {
          var cumulativeSnapshotUpdater = workspace.GetComponent<ICumulativeSnapshotUpdater>();
          // Loads only the changed file, by its OldPath, with the current coverage and attribute
          // filters.
          addDataTask = cumulativeSnapshotUpdater.AddDataFromAssembliesAsync(NullProgressId.Instance,
            new string[] {change.OldPath.FullPath}, myFiltersProvider.GetCoverageFilters(),
            myFiltersProvider.GetAttributeFilters());
        });

        if (addDataTask == null)
          return Task.FromException(new OperationCanceledException());

        // Fires only when the load neither faults nor is cancelled, synchronously on the shell
        // scheduler, with the load's bool result and a null second argument.
        addDataTask
          .ContinueWith(t => { RebuiltAssembliesSynchronized.Fire(new AssembliesSynchronizedEventArgs(t.Result, null)); },
            myLifetime, TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnFaulted, myShellLocks.Tasks.Scheduler);

        return addDataTask;
      }, watchLifetime, TaskCreationOptions.None, mySolutionCoverageThreading.CumulativeSnapshotTasksScheduler).Unwrap();

      // Faults, including the OperationCanceledException case above, are logged rather than left
      // unobserved.
      updateSnapshotTask
        .ContinueWith(t => myLogger.LogAggregatedException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
      // The task and its label are passed to the notifications sink.
      mySolutionCoverageNotificationsSink.AddOperationNotification("Loading assemblies data", updateSnapshotTask);
    }
  }
}
