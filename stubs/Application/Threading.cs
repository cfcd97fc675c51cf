// Stand-in for the platform's shell locks component (JetBrains.Application.Threading): the main thread, a thread of its
// own that runs what is queued to it one at a time, and the task host; the reentrancy guard of a thread and the
// dispatcher's message pump (JetBrains.Threading).
using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Lifetimes;
using JetBrains.Threading;
using JetBrains.Util.Logging;

namespace JetBrains.Application.Threading
{
  public interface IThreading
  {
    TaskHost Tasks { get; }
    JetDispatcher Dispatcher { get; }
    void AssertMainThread();
    /// <summary>Runs the action now on the main thread, else queues it there.</summary>
    void ExecuteOrQueue(string name, Action action);
    void ExecuteOrQueue(Lifetime lifetime, string name, Action action);
  }

  public interface IShellLocks : IThreading
  {
  }

  [ShellComponent]
  public class ShellLocks : IShellLocks
  {
    public ShellLocks(Lifetime lifetime)
    {
      Tasks = new TaskHost(lifetime, ReentrancyGuard.Current);
      Dispatcher = new JetDispatcher(lifetime);
    }

    public TaskHost Tasks { get; }
    public JetDispatcher Dispatcher { get; }

    public void AssertMainThread()
    {
      if (!Dispatcher.CheckAccess()) throw new InvalidOperationException("Not on the main thread: " + Thread.CurrentThread.Name);
    }

    public void ExecuteOrQueue(string name, Action action) => ExecuteOrQueue(Lifetime.Eternal, name, action);

    public void ExecuteOrQueue(Lifetime lifetime, string name, Action action)
    {
      if (Dispatcher.CheckAccess()) action();
      else Dispatcher.BeginInvoke(lifetime, name, action);
    }
  }
}

namespace JetBrains.Application.Threading.Tasks
{
  /// <summary>Runs the tasks of a lifetime on the thread pool.</summary>
  public sealed class TaskHost
  {
    public TaskHost(Lifetime lifetime, ReentrancyGuard guard) { }

    public Task Create(Lifetime lifetime, Action action) => new Task(action, lifetime);

    public void Start(Task task) => task.Start(TaskScheduler.Default);
  }
}

namespace JetBrains.Threading
{
  public sealed class ReentrancyGuard
  {
    [ThreadStatic] private static ReentrancyGuard ourCurrent;

    /// <summary>The guard of the current thread.</summary>
    public static ReentrancyGuard Current => ourCurrent ?? (ourCurrent = new ReentrancyGuard());
  }

  /// <summary>The main thread: it runs the actions queued to it, one at a time, until its lifetime ends.</summary>
  public sealed class JetDispatcher
  {
    private readonly BlockingCollection<Action> myQueue = new BlockingCollection<Action>();
    private readonly Thread myThread;

    public JetDispatcher(Lifetime lifetime)
    {
      myThread = new Thread(() =>
      {
        foreach (var action in myQueue.GetConsumingEnumerable()) action();
      }) { Name = "Main thread", IsBackground = true };
      myThread.Start();
      lifetime.OnTermination(myQueue.CompleteAdding);
    }

    public bool CheckAccess() => Thread.CurrentThread == myThread;

    public void BeginInvoke(Lifetime lifetime, string name, Action action)
    {
      if (!myQueue.IsAddingCompleted)
        myQueue.Add(() =>
        {
          if (lifetime.IsAlive) Logger.Catch(action);
        });
    }

    /// <summary>Runs the action on the main thread and waits for it; what it throws is thrown here.</summary>
    public void Invoke(string name, Action action)
    {
      if (CheckAccess())
      {
        action();
        return;
      }
      Exception error = null;
      using (var done = new ManualResetEventSlim())
      {
        myQueue.Add(() =>
        {
          try { action(); }
          catch (Exception e) { error = e; }
          finally { done.Set(); }
        });
        done.Wait();
      }
      if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>Lets the main thread run what is queued to it: it always does here.</summary>
    public static void PumpMessagesOnce() { }
  }
}
