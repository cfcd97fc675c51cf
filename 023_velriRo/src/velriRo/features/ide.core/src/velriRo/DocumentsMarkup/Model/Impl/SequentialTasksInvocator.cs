/*
 * Runs an async action one at a time on a given scheduler. Each BeginInvoke queues a new run after
 * the previous run's task completes, whatever its outcome.
 */
using System;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model
{
  internal class SequentialTasksInvocator
  {
    [NotNull] private readonly Func<Task> myAsyncAction;
    [NotNull] private readonly TaskScheduler myTaskScheduler;

    [NotNull] private Task myCurrentTask;

    public SequentialTasksInvocator([NotNull] TaskScheduler taskScheduler, [NotNull] Func<Task> asyncAction)
    {
      myAsyncAction = asyncAction;
      myTaskScheduler = taskScheduler;
      myCurrentTask = Task.CompletedTask;
    }

    public void BeginInvoke()
    {
      lock (this)
      {
        // Unwrap makes the chain wait for the task the action returns, not just for the action to
        // start. The lock keeps concurrent callers from linking onto the same predecessor.
        myCurrentTask = myCurrentTask
          .ContinueWith(t => myAsyncAction(), myTaskScheduler)
          .Unwrap();
      }
    }
  }
}
