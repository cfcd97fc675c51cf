/*
 * A manager creates schedulers tied to a lifetime. A scheduler runs actions or functions that
 * receive a CancellationToken, under either a given AsyncLifetime or the global one, and returns a
 * task for the result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Common.Util.Tasks;
using JetBrains.Lifetimes;

namespace DPA.Plugin.Interfaces {
  public interface ITaskSchedulerManager
  {
    ITaskScheduler CreateTaskScheduler(Lifetime lifetime);
  }

  public interface ITaskScheduler
  {
    Task Schedule(AsyncLifetime taskLifetime, Action<CancellationToken> task);
    Task<T> Schedule<T>(AsyncLifetime taskLifetime, Func<CancellationToken, T> task);
    Task ScheduleWithGlobalLifetime(Action<CancellationToken> task);
    Task<T> ScheduleWithGlobalLifetime<T>(Func<CancellationToken, T> task);
  }
}
