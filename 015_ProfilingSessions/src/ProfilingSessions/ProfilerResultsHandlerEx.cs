/*
 * Lets callers write handler.ToMainThread(threading) to get a MainThreadResultHandler built from
 * the threading service and the original handler.
 */
using JetBrains.Application.Threading;
using JetBrains.ProfilingInstance;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public static class ProfilerResultsHandlerEx
  {
    public static IProfilerResultsHandler ToMainThread(this IProfilerResultsHandler handler, IThreading threading)
    {
      return new MainThreadResultHandler(threading, handler);
    }
  }
}
