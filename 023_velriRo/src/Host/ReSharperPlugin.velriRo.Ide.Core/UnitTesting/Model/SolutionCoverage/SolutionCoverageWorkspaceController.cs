/*
 * Manages the one workspace used for solution coverage. BindToWorkspaceAsync asks a factory for a
 * workspace under a nested binding lifetime. When creation finishes, it stores the workspace and
 * its lifetime definition, publishes it as ActiveWorkspace and fires BoundToWorkspace.
 * CloseWorkspaceAsync, or the end of the component lifetime, ends that lifetime; a handler
 * registered during binding then clears the stored fields. If binding is closed part way, the
 * created workspace is thrown away and the binding is treated as cancelled. Binding faults become
 * error notifications.
 */
using System;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.velriRo.ClientCore.Workspaces.Model.Interface;
using JetBrains.velriRo.DataAccess;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.velriRo.Ide.Core.Workspaces.Model.Interface;
using JetBrains.velriRo.Interactive.Core;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Util;
using JetBrains.velriRo.Workspace;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.SolutionCoverage
{
  [SolutionComponentAttribute]
  internal class SolutionCoverageWorkspaceController : FeatureSpecificActiveWorkspaceTrackerBase,
                                                       ISolutionCoverageWorkspaceController
  {
    /// <summary>
    /// Component lifetime: the scheduled tasks run under it and each binding lifetime is nested
    /// inside it.
    /// </summary>
    [NotNull] private readonly Lifetime                                     myLifetime;
    [NotNull] private readonly ISolutionCoverageNotificationsSink           myNotificationsSink;
    [NotNull] private readonly IThreading                                   myThreading;
    /// <summary>
    /// Null until binding succeeds; reset to null by the termination handler registered on the
    /// workspace lifetime.
    /// </summary>
    [CanBeNull] private        IWorkspace                                   myWorkspace;
    [CanBeNull] private        LifetimeDefinition                           myWorkspaceLifetimeDefinition;
    /// <summary>
    /// Non-null only while the factory call is pending; CloseWorkspaceAsync uses it to tell that a
    /// binding is in progress.
    /// </summary>
    [CanBeNull] private        Task                                         myWorkspaceBindingTask;
    [CanBeNull] private        LifetimeDefinition                           myWorkspaceBindingLifetimeDefinition;

    public SolutionCoverageWorkspaceController([NotNull] Lifetime                                       lifetime,
                                               ISolutionCoverageNotificationsSink                       notificationsSink,
                                               IActiveWorkspaceTracker                                  activeWorkspaceTracker,
                                               IThreading                                               threading)
      : base(lifetime, activeWorkspaceTracker)
    {
      myLifetime          = lifetime;
      myNotificationsSink = notificationsSink;
      myThreading         = threading;

      BoundToWorkspace = new Signal<IWorkspace>(lifetime, nameof(SolutionCoverageWorkspaceController) + "." + nameof(BoundToWorkspace));

      // Ending the workspace lifetime also runs the handler that clears the workspace fields.
      lifetime.OnTermination(() =>
                             {
                               myThreading.Dispatcher.AssertAccess();

                               if (myWorkspace != null)
                               {
                                 myWorkspaceLifetimeDefinition.Terminate();
                               }
                             });
    }


    [NotNull, ThreadSafe]
    public Task BindToWorkspaceAsync(IWorkspaceFactory workspaceFactory)
    {
      return myThreading.Tasks.StartNew(myLifetime, Scheduling.MainGuard, () =>
                                {
                                  // Nesting means that shutdown, or a close during creation, kills
                                  // this lifetime; the continuation below checks for that.
                                  myWorkspaceBindingLifetimeDefinition = myLifetime.CreateNested();
                                  Lifetime workspaceBindingLifetime = myWorkspaceBindingLifetimeDefinition.Lifetime;
                                  Task<WorkspaceCreationResult> coreTask = workspaceFactory.CreateCoreAsync(workspaceBindingLifetime);
                                  myWorkspaceBindingTask = coreTask;
                                  // This continuation runs whether the factory call completes,
                                  // faults or is cancelled.
                                  var task = coreTask.ContinueWith(_ =>
                                {
                                  myWorkspaceBindingTask = null;
                                  Lifetime lifetime2 = myWorkspaceBindingLifetimeDefinition.Lifetime;
                                  // A dead binding lifetime means the binding was closed while the
                                  // workspace was being created. A workspace that was created
                                  // anyway is terminated at once so it does not outlive the close.
                                  if (lifetime2.IsNotAlive)
                                  {
                                    if (coreTask.Status == TaskStatus.RanToCompletion)
                                    {
                                      // Result can only be read when the task completed; a faulted
                                      // or cancelled task has no lifetime definition to end.
                                      coreTask.Result.WorkspaceLifetimeDefinition.Terminate();
                                    }
                                    myWorkspaceBindingLifetimeDefinition = null;
                                    throw new OperationCanceledException();
                                  }
      
                                  // The binding lifetime is ended before the outcome is checked,
                                  // so it is released on every path, including failures.
                                  myWorkspaceBindingLifetimeDefinition.Terminate();
                                  myWorkspaceBindingLifetimeDefinition = null;
                                  if (coreTask.Exception != null)
                                  {
                                    // Rethrows the AggregateException, so the continuation task
                                    // faults and the notification handler below runs.
                                    throw coreTask.Exception;
                                  }
                                  if (coreTask.IsCanceled)
                                  {
                                    throw new OperationCanceledException();
                                  }
      
                                  myWorkspace                   = coreTask.Result.Workspace;
                                  myWorkspaceLifetimeDefinition = coreTask.Result.WorkspaceLifetimeDefinition;
      
                                  // When the workspace lifetime ends, by close, shutdown or
                                  // otherwise, the fields reset and TryExecuteWithWorkspace starts
                                  // returning false.
                                  myWorkspaceLifetimeDefinition.Lifetime.OnTermination(() =>
                                  {
                                    myWorkspace                   = null;
                                    myWorkspaceLifetimeDefinition = null;
                                  });
      
                                  // Ties the ActiveWorkspace value to the workspace's own
                                  // lifetime.
                                  ActiveWorkspace.SetValue(myWorkspace.Lifetime, myWorkspace);
                                    BoundToWorkspace.Fire(myWorkspace);
                                }, TaskContinuationOptions.ExecuteSynchronously);
      
                                  // OnlyOnFaulted: a cancellation, including one thrown above,
                                  // completes the task as Canceled and produces no notification.
                                  task.ContinueWith(
                                    t =>
                                    {
                                      if (t.Exception != null)
                                      {
                                        string message = ErrorsProcessingHelper.GetErrorMessageByException(t.Exception);
                                        // An empty or null message produces no notification.
                                        if (!string.IsNullOrEmpty(message))
                                        {
                                          myNotificationsSink.AddErrorNotification(message);
                                        }
                                      }
                                    }, TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.OnlyOnFaulted);
                                });
    }

    public ISignal<IWorkspace> BoundToWorkspace { get; }


    /// <remarks>
    /// It is possible that workspace becomes disposed just before the execution starts or in the middle of the execution, so execution of the action may fail.
    /// </remarks>

    [NotNull, ThreadSafe]
    public Boolean TryExecuteWithWorkspace(Action<IWorkspace> action)
    {
      // Read once into a local, so a concurrent clear of the field cannot change the workspace
      // between the null check and the call.
      IWorkspace workspace = myWorkspace;

      if (workspace == null || workspace.HasCommunicationIssues())
      {
        return false;
      }

      // TryExecute skips the action and reports no success once the workspace lifetime has ended.
      return workspace.Lifetime.TryExecute(() =>
                                           {
                                             action(workspace);
                                           }).Succeed;
    }


    [NotNull, ThreadSafe]
    public Task CloseWorkspaceAsync()
    {
      return myThreading.Tasks.StartNew(myLifetime, Scheduling.MainGuard, () =>
        {
          if (myWorkspace == null)
          {
            // If no workspace is bound and no binding is pending, there is nothing to close.
            if (myWorkspaceBindingTask == null)
            {
              return;
            }

            // Ending the binding lifetime makes the pending continuation discard the result and
            // cancel.
            myWorkspaceBindingLifetimeDefinition?.Terminate();
            Task task = myWorkspaceBindingTask;
            task.AttachToParentWithExceptionPropagation();
            return;
          }

          // A workspace is bound here, so its lifetime definition is set; ending it triggers the
          // handler that clears both fields.
          myWorkspaceLifetimeDefinition.Terminate();
        });
    }


    /// <summary>
    /// Fixed priority 1000 handed to the base tracker.
    /// </summary>
    public override int Priority
    {
      get { return 1000; }
    }
  }
}
