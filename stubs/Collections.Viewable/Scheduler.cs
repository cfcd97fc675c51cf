// Stand-in for JetBrains.Collections.Viewable schedulers: a scheduler runs queued actions, one at a time, on its own
// thread until its lifetime ends; the synchronous one runs them at once on the thread that queues them.
using System;
using System.Collections.Concurrent;
using System.Threading;
using JetBrains.Diagnostics;
using JetBrains.Lifetimes;

namespace JetBrains.Collections.Viewable
{
  public interface IScheduler
  {
    void Queue(Action action);
  }

  public sealed class SingleThreadScheduler : IScheduler
  {
    private readonly BlockingCollection<Action> myActions = new BlockingCollection<Action>();
    private readonly string myName;

    private SingleThreadScheduler(string name) { myName = name; }

    public static SingleThreadScheduler RunOnSeparateThread(Lifetime lifetime, string name)
    {
      var scheduler = new SingleThreadScheduler(name);
      new Thread(scheduler.Run) { Name = name, IsBackground = true }.Start();
      lifetime.OnTermination(scheduler.myActions.CompleteAdding);
      return scheduler;
    }

    public void Queue(Action action)
    {
      try
      {
        myActions.Add(action);
      }
      catch (InvalidOperationException)
      {
        // the scheduler's lifetime has ended: nothing runs any more
      }
    }

    private void Run()
    {
      foreach (var action in myActions.GetConsumingEnumerable())
      {
        try
        {
          action();
        }
        catch (Exception e)
        {
          Log.GetLog(myName).Error(e, "Action failed on scheduler " + myName);
        }
      }
    }
  }

  public sealed class SynchronousScheduler : IScheduler
  {
    public static readonly SynchronousScheduler Instance = new SynchronousScheduler();

    private SynchronousScheduler() { }

    /// <summary>Marks the scheduler as the one in use for the lifetime: the stand-in checks no threads, so this
    /// changes nothing.</summary>
    public void SetActive(Lifetime lifetime) { }

    public void Queue(Action action) => action();
  }
}
