/*
 * Runs delegates through an ICanScheduleTask and ties each run to an AsyncLifetime. That lifetime
 * is either one the caller supplies or a global one created in the constructor under the given
 * lifetime. Each delegate is wrapped so that it ignores its IExecutionController argument and
 * receives the lifetime's cancellation token instead. The resulting task is produced inside
 * TrackTask on that lifetime.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DPA.Plugin.Interfaces;
using JetBrains.Annotations;
using JetBrains.Common.Util;
using JetBrains.Common.Util.Tasks;
using JetBrains.Lifetimes;


namespace DPA.Plugin.Implementation
{
  public class TaskScheduler : ITaskScheduler
  {
    private readonly AsyncLifetime myGlobalTasksLifetime;
    private readonly ICanScheduleTask myCanScheduleTask;

    public ITaskSchedulerManager SchedulerManager { get; }

    public TaskScheduler(Lifetime globalTasksLifetime, ITaskSchedulerManager taskSchedulerManager, [NotNull] ICanScheduleTask canScheduleTask)
    {
      // Nested under the passed lifetime and named after its id with a " tasks" suffix.
      myGlobalTasksLifetime = new AsyncLifetime(globalTasksLifetime, $"{globalTasksLifetime.Id} tasks");
      SchedulerManager = taskSchedulerManager;
      myCanScheduleTask = canScheduleTask ?? throw new ArgumentNullException(nameof(canScheduleTask));
    }

    public Task Schedule(AsyncLifetime taskLifetime, Action<CancellationToken> task)
    {
      // The task is created inside the factory given to TrackTask, so scheduling happens under the
      // lifetime. The work gets taskLifetime.Token, not ec.
      return taskLifetime.TrackTask(() => myCanScheduleTask.Schedule(TaskSchedulerAsserts.GetTask(this, ec => { task(taskLifetime.Token); })));
    }

    public Task<T> Schedule<T>(AsyncLifetime taskLifetime, Func<CancellationToken, T> task)
    {
      return taskLifetime.TrackTask(() => myCanScheduleTask.Schedule(TaskSchedulerAsserts.GetTask(this, ec => task(taskLifetime.Token))));
    }

    public Task ScheduleWithGlobalLifetime(Action<CancellationToken> task)
    {
      // Both global overloads route to Schedule with the lifetime built in the constructor, so
      // that work ends with the global tasks lifetime.
      return Schedule(myGlobalTasksLifetime, task);
    }

    public Task<T> ScheduleWithGlobalLifetime<T>(Func<CancellationToken, T> task)
    {
      return this.Schedule(myGlobalTasksLifetime, task);
    }
  }

  public static class TaskSchedulerAsserts
  {
    /// <summary>
    /// Hands back the delegate unchanged, so the scheduled work is exactly the wrapper built in
    /// Schedule.
    /// </summary>
    public static Action<IExecutionController> GetTask(TaskScheduler scheduler, Action<IExecutionController> task)
    {
      return task;
    }

    public static Func<IExecutionController, T> GetTask<T>(TaskScheduler scheduler, Func<IExecutionController, T> task)
    {
      return task;
    }

    public static bool IsSchedulerThread(this ITaskScheduler taskScheduler)
    {
      return true;
    }
  }
}
