// Stand-in for JetBrains.Threading.Actor: messages sent to it are handled one at a time, in the order sent, by tasks on
// its scheduler, while its lifetime lasts.
using System;
using System.Threading.Tasks;
using JetBrains.Lifetimes;

namespace JetBrains.Threading
{
  public interface ISendChannel<in T>
  {
    /// <summary>Queues the message; the task ends when it has been handled.</summary>
    Task SendAsync(T message);
  }

  public class Actor<T> : ISendChannel<T>
  {
    private readonly Lifetime myLifetime;
    private readonly Func<T, Task> myHandler;
    private readonly TaskScheduler myScheduler;
    private readonly object myLock = new object();
    private Task myLast = Task.CompletedTask;

    public Actor(string id, Lifetime lifetime, Func<T, Task> handler, TaskScheduler scheduler = null)
    {
      myLifetime = lifetime;
      myHandler = handler;
      myScheduler = scheduler ?? TaskScheduler.Default;
    }

    public Actor(string id, Lifetime lifetime, Action<T> handler, TaskScheduler scheduler = null)
      : this(id, lifetime, message =>
      {
        handler(message);
        return Task.CompletedTask;
      }, scheduler) { }

    public Task SendAsync(T message)
    {
      lock (myLock)
        return myLast = myLast.ContinueWith(_ => myLifetime.IsAlive ? myHandler(message) : Task.CompletedTask, default,
          TaskContinuationOptions.None, myScheduler).Unwrap();
    }
  }
}
