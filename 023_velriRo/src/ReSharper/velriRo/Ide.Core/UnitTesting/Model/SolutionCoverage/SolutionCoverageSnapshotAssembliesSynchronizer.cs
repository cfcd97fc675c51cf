/*
 * Keeps the cumulative coverage snapshot of a bound workspace in step with the assemblies the
 * solution produces. Each time the controller binds to a workspace, the constructor queues two
 * solution-load tasks. The first calls a virtual preparation hook. The second subscribes to
 * project-model changes, filter changes and coverage starts, then runs a full pass. It also
 * watches running builds and feeds in each project whose build finishes successfully. Every pass
 * runs on the cumulative snapshot scheduler: it gathers existing output files under a read lock,
 * hands them to the workspace's snapshot updater, logs faults and reports progress to the
 * notification sink.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Application.changes;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.Build;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.HostProvider;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.velriRo.Ide.Core.Filtering.Model.Interface;
using JetBrains.velriRo.Shared.Logging;
using JetBrains.velriRo.Workspace;
using JetBrains.velriRo.Workspace.Contract.Infrastructure;
using JetBrains.velriRo.Workspace.Contract.UnitTesting;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Features.SolutionBuilders;
using JetBrains.ProjectModel.Tasks;
using JetBrains.Util;
using JetBrains.velriRo.ClientCore.Workspaces.Model.Interface;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.SolutionCoverage
{
  [SolutionComponent]
  public class SolutionCoverageSnapshotAssembliesSynchronizer
    : ISolutionCoverageSnapshotAssembliesSynchronizer
  {
    /// <summary>
    /// Shown by the notification sink for every assembly-loading pass, whether it covers the whole
    /// solution or a single project.
    /// </summary>
    protected const string NotificationText = "Loading assemblies data";

    private readonly Lifetime myLifetime;
    private readonly ILogger myLogger;
    private readonly ISolution mySolution;
    private readonly IUnitTestingFiltersProvider myFiltersProvider;
    private readonly ISolutionCoverageWorkspaceController myWorkspaceController;
    private readonly ISolutionCoverageNotificationsSink mySolutionCoverageNotificationsSink;
    private readonly ISolutionCoverageThreading mySolutionCoverageThreading;
    private readonly BuildRequestInfoGetter myBuildRequestInfoGetter;
    private readonly IShellLocks myShellLocks;

    public SolutionCoverageSnapshotAssembliesSynchronizer(
      Lifetime lifetime,
      ILogger logger,
      ISolution solution,
      ISolutionBuilder solutionBuilder,
      IUnitTestingFiltersProvider filtersProvider,
      ChangeManager changeManager,
      ISolutionCoverageWorkspaceController workspaceController,
      ISolutionCoverageEvents solutionCoverageEvents,
      ISolutionCoverageNotificationsSink solutionCoverageNotificationsSink,
      ISolutionCoverageThreading solutionCoverageThreading,
      ISolutionLoadTasksScheduler solutionLoadTasksScheduler,
      BuildRequestInfoGetter buildRequestInfoGetter,
      IShellLocks shellLocks)
    {
      myLifetime = lifetime;
      myLogger = logger;
      mySolution = solution;
      myFiltersProvider = filtersProvider;
      myWorkspaceController = workspaceController;
      mySolutionCoverageNotificationsSink = solutionCoverageNotificationsSink;
      mySolutionCoverageThreading = solutionCoverageThreading;
      myBuildRequestInfoGetter = buildRequestInfoGetter;
      myShellLocks = shellLocks;
      // Lives for the component lifetime, not a workspace lifetime. It is fired only by passes
      // started from a finished build, and carries the updater's boolean result and the set of
      // processed projects.
      RebuiltAssembliesSynchronized =
        new Signal<AssembliesSynchronizedEventArgs>(
          lifetime,
          $"{nameof(SolutionCoverageSnapshotAssembliesSynchronizer)}.{nameof(RebuiltAssembliesSynchronized)}");

      // Every subscription made below is scoped to workspace.Lifetime, so it is dropped when that
      // workspace goes away and made again on the next binding.
      workspaceController.BoundToWorkspace.Advise(
        lifetime,
        workspace =>
        {
          solutionLoadTasksScheduler.EnqueueTask(
            new SolutionLoadTask(
              $"{nameof(SolutionCoverageSnapshotAssembliesSynchronizer)}.{nameof(SolutionLoadTask)}.Done",
              SolutionLoadTaskKinds.Done,
              () =>
              {
                // The task runs later, at the Done stage of solution loading, and by then the
                // workspace may already be gone, so the hook is skipped.
                if (!workspace.Lifetime.IsAlive)
                  return;

                PrepareWorkspaceWhenSolutionIsLoaded(workspace);
              }));

          // Subscriptions and the first full pass are deferred to the AfterDone stage of solution
          // loading.
          solutionLoadTasksScheduler.EnqueueTask(
            new SolutionLoadTask(
              $"{nameof(SolutionCoverageSnapshotAssembliesSynchronizer)}.{nameof(SolutionLoadTask)}.{nameof(SolutionLoadTaskKinds.AfterDone)}",
              SolutionLoadTaskKinds.AfterDone,
              () =>
              {
                if (!workspace.Lifetime.IsAlive)
                  return;

                // Manage changes in projects
                changeManager.Changed2.Advise(
                  workspace.Lifetime,
                  args =>
                  {
                    // Only incremental edits matter here; the whole solution opening or closing is
                    // ignored.
                    var change = args.ChangeMap.GetChange<ProjectModelChange>(solution);
                    if (change == null || change.IsOpeningSolution || change.IsClosingSolution)
                      return;

                    RecursiveProjectModelChangeDeltaVisitorEx.VisitDeltasRecursively(
                      change,
                      pmChange =>
                      {
                        // Deltas for files, folders and other non-project elements are skipped.
                        if (!(pmChange.ProjectModelElement is IProject project))
                          return;

                        // Added, moved-in or reconfigured projects have their outputs reloaded one
                        // by one. Passing false means no rebuild signal is fired. Other kinds of
                        // delta, such as removal, are not acted on.
                        if (pmChange.IsAdded ||
                            pmChange.IsPropertiesChanged ||
                            pmChange.IsMovedIn ||
                            pmChange.IsTargetFrameworkChanged)
                          ProcessSingleProject(project, false);
                      });
                  });

                filtersProvider.FiltersChanged.Advise(
                  workspace.Lifetime,
                  () =>
                  {
                    // A filter change reloads all outputs under the new filters and then asks the
                    // updater to reapply the filters to data it already holds.
                    ProcessAllSolutionProjects();
                    ApplyFilters();
                  });

                // Each coverage start triggers another full pass over all projects.
                solutionCoverageEvents.CoverageStarted.Advise(
                  workspace.Lifetime,
                  ProcessAllSolutionProjects);

                // Initial full pass, run once the subscriptions above are in place.
                ProcessAllSolutionProjects();
              }));

          // For each non-null running build request, per-project build states are watched for as
          // long as that build lives.
          solutionBuilder.RunningRequest.ForEachValue_NotNull(
            workspace.Lifetime,
            (buildLifetime, buildRequest) =>
            {
              buildRequest.Projects.ForEachItemFreeThreaded(
                buildLifetime,
                (projectBuildLifetime, projectBuildRequest) =>
                  projectBuildRequest.State.When(
                    projectBuildLifetime,
                    val => val == BuildRunState.FINISHED,
                    projectLifetime =>
                    {
                      // Failed project builds are ignored. Passing true makes a completed pass
                      // fire RebuiltAssembliesSynchronized.
                      if (myBuildRequestInfoGetter.GetSuccess(projectBuildRequest))
                        ProcessSingleProject(projectBuildRequest.Project, true);
                    }
                  )
              );
            }
          );
        });
    }

    public ISignal<AssembliesSynchronizedEventArgs> RebuiltAssembliesSynchronized { get; }

    /// <summary>
    /// Empty here. It is called once per workspace binding at the Done load stage, and only if the
    /// workspace is still alive.
    /// </summary>
    protected virtual void PrepareWorkspaceWhenSolutionIsLoaded(IWorkspace workspace)
    {
    }

    /// <summary>
    /// Queues a pass over every project in the solution. The outer task returns the inner loading
    /// task, and Unwrap makes the result finish only when the updater does.
    /// </summary>
    protected void ProcessAllSolutionProjects()
    {
      var processAssembliesTask =
        myShellLocks.Tasks.Factory.StartNew<Task>(
          () =>
          {
            IProject[] projects;
            // The project list is copied under the read lock, and the copy is then processed
            // outside it.
            using (myShellLocks.UsingReadLock())
            {
              projects = mySolution.GetAllProjects().ToArray();
            }

            return ProcessProjectsAsync(projects, false);
          },
          myLifetime,
          TaskCreationOptions.None,
          mySolutionCoverageThreading.CumulativeSnapshotTasksScheduler)
                           .Unwrap();

      // Faults are only logged; nothing is retried.
      processAssembliesTask.ContinueWith(
        t => myLogger.LogAggregatedException(t.Exception, false),
        TaskContinuationOptions.OnlyOnFaulted);

      // Because the notification tracks the unwrapped task, it stays visible until assembly
      // loading ends.
      mySolutionCoverageNotificationsSink.AddOperationNotification(NotificationText,
                                                                   processAssembliesTask);
    }

    /// <summary>
    /// Keeps only valid projects visible to the user, and only output paths that exist on disk. An
    /// empty result makes the pass a no-op.
    /// </summary>
    protected virtual IReadOnlyCollection<FileSystemPath> GetProjectsOutputFiles(
      IEnumerable<IProject> projects)
    {
      using (myShellLocks.UsingReadLock())
      {
        return projects.Where(p => p.IsValid() && p.IsProjectFromUserView())
                       .SelectMany(project => project.GetOutputFilePaths())
                       .Where(outputFilePath => outputFilePath.ExistsFile)
                       .ToList();
      }
    }

    private void ProcessSingleProject(
      IProject project,
      bool afterBuild)
    {
      // Runs the same pipeline as the full pass, limited to one project and queued on the same
      // scheduler.
      var task = myShellLocks.Tasks.Factory.StartNew(
                               () => ProcessProjectsAsync(new[] {project}, afterBuild),
                               myLifetime,
                               TaskCreationOptions.None,
                               mySolutionCoverageThreading.CumulativeSnapshotTasksScheduler)
                             .Unwrap();

      task.ContinueWith(
        t => myLogger.LogAggregatedException(t.Exception, false),
        TaskContinuationOptions.OnlyOnFaulted);

      mySolutionCoverageNotificationsSink.AddOperationNotification(NotificationText,
                                                                   task);
    }

    private Task ProcessProjectsAsync(
      IProject[] projects,
      bool afterBuild)
    {
      // Runs on the snapshot scheduler thread; GetProjectsOutputFiles takes its own read lock.
      var outputFiles = GetProjectsOutputFiles(projects);
      // With no outputs the pass finishes at once. In that case the rebuild signal is not fired,
      // even after a successful build.
      if (outputFiles.Count == 0)
        return Task.CompletedTask;

      // Stays null if TryExecuteWithWorkspace does not run the callback.
      Task<bool> addDataTask = null;
      myWorkspaceController.TryExecuteWithWorkspace(
        workspace =>
        {
          var updater =
            workspace.GetComponent<ICumulativeSnapshotUpdater>();

          addDataTask = updater.AddDataFromAssembliesAsync(
            NullProgressId.Instance,
            // For cumulative coverage we should filter out yet unloaded files
            outputFiles.Select(f => f.FullPath).ToArray(),
            myFiltersProvider.GetCoverageFilters(),
            myFiltersProvider.GetAttributeFilters()
          );
        });

      // With no workspace, the returned task ends with an OperationCanceledException, which
      // callers see through their fault continuation.
      if (addDataTask == null)
        return Task.FromException(new OperationCanceledException());

      if (afterBuild)
      {
        // Fires on the shell scheduler with the updater's boolean result, and only when the task
        // neither faulted nor was canceled. The method returns addDataTask, not this continuation,
        // so callers do not wait for the signal handlers.
        addDataTask.ContinueWith(
          t => RebuiltAssembliesSynchronized.Fire(
            new AssembliesSynchronizedEventArgs(
              t.Result,
              projects.ToJetHashSet())),
          myLifetime,
          TaskContinuationOptions.NotOnFaulted | TaskContinuationOptions.NotOnCanceled |
          TaskContinuationOptions.ExecuteSynchronously,
          myShellLocks.Tasks.Scheduler);
      }

      return addDataTask;
    }

    /// <summary>
    /// Asks the workspace's snapshot updater to re-filter the data it already holds with the
    /// current coverage and attribute filters. This runs on the same scheduler as the loading
    /// passes.
    /// </summary>
    private void ApplyFilters()
    {
      var task = myShellLocks.Tasks.Factory.StartNew(
                               () =>
                               {
                                 Task applyFiltersTask = null;
                                 myWorkspaceController.TryExecuteWithWorkspace(
                                   workspace =>
                                   {
                                     var updater =
                                       workspace.GetComponent<ICumulativeSnapshotUpdater>();

                                     applyFiltersTask = updater.ApplyFiltersAsync(
                                       NullProgressId.Instance,
                                       myFiltersProvider.GetCoverageFilters(),
                                       myFiltersProvider.GetAttributeFilters());
                                   });

                                 // A missing workspace is reported the same way as in
                                 // ProcessProjectsAsync.
                                 return applyFiltersTask
                                   ?? Task.FromException(new OperationCanceledException());
                               },
                               myLifetime,
                               TaskCreationOptions.None,
                               mySolutionCoverageThreading.CumulativeSnapshotTasksScheduler)
                             .Unwrap();

      task.ContinueWith(
        t => myLogger.LogAggregatedException(t.Exception, false),
        TaskContinuationOptions.OnlyOnFaulted);

      // Uses its own notification text, separate from assembly loading, and tracks the unwrapped
      // filtering task.
      mySolutionCoverageNotificationsSink.AddOperationNotification("Syncing coverage filters",
                                                                   task);
    }
  }
}
