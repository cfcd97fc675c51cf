// Stand-in for dotTrace's task helpers (JetBrains.Common.Util.Tasks): a lifetime for asynchronous work, a scheduler
// that runs the work of its groups a few items at a time, the group created last first, and the dispatcher of the
// thread that plays the UI thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Collections.Viewable;
using JetBrains.Lifetimes;

namespace JetBrains.Common.Util.Tasks
{
  /// <summary>What a scheduled task is given about its own run.</summary>
  public interface IExecutionController
  {
  }

  public interface ICanScheduleTask
  {
    Task Schedule(Action<IExecutionController> task);
    Task<T> Schedule<T>(Func<IExecutionController, T> task);
  }

  /// <summary>A lifetime whose work is started only while it is alive, and canceled by its token when it ends; the work
  /// started ends before it does (so that what the work reads is still there), unless it is ended by that work.</summary>
  public sealed class AsyncLifetime
  {
    private readonly List<Task> myTasks = new List<Task>();

    public AsyncLifetime(Lifetime lifetime, string id)
    {
      Instance = lifetime;
      Id = id;
      lifetime.OnTermination(() =>
      {
        Task[] tasks;
        lock (myTasks) tasks = myTasks.ToArray();
        if (!Impl.PriorityTaskScheduler.IsRunningWork)
          try { Task.WaitAll(tasks); }
          catch (AggregateException) { /* the work's own outcome */ }
      });
    }

    public Lifetime Instance { get; }
    public string Id { get; }
    public CancellationToken Token => Instance;

    public Task TrackTask(Func<Task> start) => Instance.IsAlive ? Track(start()) : Task.FromCanceled(Token);

    public Task<T> TrackTask<T>(Func<Task<T>> start) => Instance.IsAlive ? Track(start()) : Task.FromCanceled<T>(Token);

    private TTask Track<TTask>(TTask task) where TTask : Task
    {
      lock (myTasks) myTasks.Add(task);
      task.ContinueWith(_ => { lock (myTasks) myTasks.Remove(task); }, TaskContinuationOptions.ExecuteSynchronously);
      return task;
    }

    public static implicit operator Lifetime(AsyncLifetime lifetime) => lifetime.Instance;
  }

  public interface IStaThreadDispatcher
  {
    void BeginInvoke(Action action);
  }

  /// <summary>Runs actions in order on the UI thread: here a thread of its own, one for the process.</summary>
  public sealed class StaThreadDispatcher : IStaThreadDispatcher
  {
    private static readonly Lazy<StaThreadDispatcher> ourMainThread = new Lazy<StaThreadDispatcher>(() => new StaThreadDispatcher());
    private readonly SingleThreadScheduler myScheduler = SingleThreadScheduler.RunOnSeparateThread(Lifetime.Eternal, "Main thread");

    public static IStaThreadDispatcher GetCurrent() => ourMainThread.Value;

    public void BeginInvoke(Action action) => myScheduler.Queue(action);
  }
}

namespace JetBrains.Common.Util.Tasks
{
  public static class TaskSuccessEx
  {
    /// <summary>Runs the action with the task's result, if it succeeds.</summary>
    public static System.Threading.Tasks.Task OnSuccess<T>(this System.Threading.Tasks.Task<T> task, System.Action<T> action) =>
      task.ContinueWith(t => action(t.Result), System.Threading.Tasks.TaskContinuationOptions.OnlyOnRanToCompletion);
  }
}

namespace JetBrains.Common.Util.Tasks.Impl
{
  public sealed class PriorityTaskScheduler
  {
    private readonly AsyncLifetime myLifetime;
    private readonly int myConcurrencyLevel;
    private readonly TaskScheduler myScheduler;
    private readonly List<Group> myGroups = new List<Group>();
    private int myRunning;

    public PriorityTaskScheduler(AsyncLifetime lifetime, int concurrencyLevel, TaskScheduler scheduler)
    {
      myLifetime = lifetime;
      myConcurrencyLevel = concurrencyLevel;
      myScheduler = scheduler;
    }

    /// <summary>A group whose work goes before that of the groups created earlier.</summary>
    public ICanScheduleTask CreateGroup(AsyncLifetime lifetime)
    {
      var group = new Group(this, lifetime);
      lock (myGroups) myGroups.Insert(0, group);
      lifetime.Instance.OnTermination(() => { lock (myGroups) myGroups.Remove(group); });
      return group;
    }

    private void Enqueue(Group group, Action work)
    {
      lock (myGroups)
      {
        group.Queue.Enqueue(work);
        if (myRunning >= myConcurrencyLevel) return;
        myRunning++;
      }
      Task.Factory.StartNew(Pump, myLifetime.Token, TaskCreationOptions.None, myScheduler);
    }

    [ThreadStatic] private static bool ourRunningWork;

    /// <summary>Whether the current thread runs work of a scheduler.</summary>
    public static bool IsRunningWork => ourRunningWork;

    private void Pump()
    {
      ourRunningWork = true;
      try
      {
        while (true)
        {
          Action work = null;
          lock (myGroups)
          {
            if (myGroups.FirstOrDefault(group => group.Queue.TryDequeue(out work)) == null)
            {
              myRunning--;
              return;
            }
          }
          work();
        }
      }
      finally
      {
        ourRunningWork = false;
      }
    }

    private sealed class Group : ICanScheduleTask
    {
      private readonly PriorityTaskScheduler myOwner;
      private readonly AsyncLifetime myLifetime;
      public readonly ConcurrentQueue<Action> Queue = new ConcurrentQueue<Action>();

      public Group(PriorityTaskScheduler owner, AsyncLifetime lifetime)
      {
        myOwner = owner;
        myLifetime = lifetime;
      }

      public Task Schedule(Action<IExecutionController> task) => Schedule<object>(controller =>
      {
        task(controller);
        return null;
      });

      public Task<T> Schedule<T>(Func<IExecutionController, T> task)
      {
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        myOwner.Enqueue(this, () =>
        {
          if (myLifetime.Token.IsCancellationRequested)
          {
            completion.TrySetCanceled(myLifetime.Token);
            return;
          }
          try
          {
            completion.TrySetResult(task(null));
          }
          catch (OperationCanceledException e)
          {
            completion.TrySetCanceled(e.CancellationToken);
          }
          catch (Exception e)
          {
            completion.TrySetException(e);
          }
        });
        return completion.Task;
      }
    }
  }
}
