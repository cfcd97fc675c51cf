/*
 * Trims the change history that the coverage document tracker keeps, once a build has finished.
 * Each time a workspace is bound, tracking starts for that workspace's lifetime. Each running
 * build request then snapshots, per document, how many changes came before the last save. When the
 * build ends, work moves to the cumulative-snapshot scheduler and waits for the snapshot updater
 * to go idle. Then, under a read lock, it keeps only documents whose project built without errors
 * or cancellation, and asks the tracker to forget those earlier changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.velriRo.ClientCore.Workspaces.Model.Interface;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.velriRo.Workspace;
using JetBrains.velriRo.Workspace.Contract.UnitTesting;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Features.SolutionBuilders;
using JetBrains.Util;

namespace JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders.SolutionCoverage
{
  [SolutionComponent]
  public class SolutionCoverageDocumentChangesTrackingController
  {
    public SolutionCoverageDocumentChangesTrackingController([NotNull] Lifetime lifetime, [NotNull] ISolutionCoverageDocumentChangesTracker documentChangesTracker, [NotNull] ISolutionBuilder solutionBuilder, [NotNull] ISolutionCoverageWorkspaceController workspaceController, [NotNull] ISolutionCoverageThreading solutionCoverageThreading, [NotNull] DocumentManagers.DocumentManager documentManager, [NotNull] IShellLocks shellLocks)
    {
      workspaceController.BoundToWorkspace.Advise(lifetime, (Action<IWorkspace>) (workspace =>
      {
        documentChangesTracker.StartTracking((Lifetime) workspace.Lifetime);
        solutionBuilder.RunningRequest.WhenNotNull((Lifetime) workspace.Lifetime, (Action<Lifetime, SolutionBuilderRequest>) ((buildLifetime, buildRequest) =>
        {
          // Taken when the build starts, so the lengths cover saves made before the build began,
          // not saves made while it runs.
          IEnumerable<Pair<JetBrains.DocumentModel.IDocument, int>> changesHistoryLengthToForget = documentChangesTracker.GetChangesHistoryLengthBeforeLastSave();
          buildRequest.ContinueWith(buildLifetime, (Action<SolutionBuilderRequest>) (request => ((IThreading) shellLocks).Tasks.Factory.StartNew((Action) (() =>
        {
          // When TryExecuteWithWorkspace returns false, the captured list is dropped without
          // forgetting anything.
          if (!workspaceController.TryExecuteWithWorkspace((Action<IWorkspace>) (w =>
          {
            // The continuation runs on the shell task scheduler and is cancelled with the lifetime
            // of workspace w.
            workspace.GetComponent<ICumulativeSnapshotUpdater>().WhenIdle().ContinueWith((Action<Task>) (t =>
            {
              IEnumerable<Pair<JetBrains.DocumentModel.IDocument, int>> enumerable;
              using (shellLocks.UsingReadLock())
              {
                // Only projects whose build had neither errors nor cancellation count; a document
                // with no project file or no project is filtered out below.
                JetHashSet<IProject> builtProjects = EnumerableExJet.ToJetHashSet<IProject>(request.Projects.Where<SessionProjectBuildRequest>((Func<SessionProjectBuildRequest, bool>) (projectBuildRequest => !projectBuildRequest.HasErrors.Value && !projectBuildRequest.HasCancelled.Value)).Select<SessionProjectBuildRequest, IProject>((Func<SessionProjectBuildRequest, IProject>) (projectBuildRequest => projectBuildRequest.Project)));
                enumerable = changesHistoryLengthToForget.Where<Pair<JetBrains.DocumentModel.IDocument, int>>((Func<Pair<JetBrains.DocumentModel.IDocument, int>, bool>) (p =>
                {
                  IProject project = documentManager.TryGetProjectFile(p.First)?.GetProject();
                  if (project == null)
                    return false;
                  return builtProjects.Contains(project);
                })).ToList<Pair<JetBrains.DocumentModel.IDocument, int>>();
              }
              // Releases the captured list; only the filtered copy goes on to the tracker.
              changesHistoryLengthToForget = (IEnumerable<Pair<JetBrains.DocumentModel.IDocument, int>>) null;
              documentChangesTracker.ForgetOldChanges(enumerable);
            }), (CancellationToken) w.Lifetime, TaskContinuationOptions.None, ((IThreading) shellLocks).Tasks.Scheduler);
          })))
            changesHistoryLengthToForget = (IEnumerable<Pair<JetBrains.DocumentModel.IDocument, int>>) null;
        }), CancellationToken.None, TaskCreationOptions.None, solutionCoverageThreading.CumulativeSnapshotTasksScheduler)));
        }));
      }));
    }
  }
}
