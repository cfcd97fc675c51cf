/*
 * Wraps another results handler and forwards each of its six callbacks unchanged through
 * ExecuteOrQueue. The wrapped handler may therefore run on the threading's thread, and possibly
 * later than the original call. Arguments are captured in closures, and the task name is the
 * calling method's reflected signature text. This lets thread-bound handlers such as the session
 * controllers receive events from any thread.
 */
using System.Reflection;
using JetBrains.Application.Threading;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.Identities;
using JetBrains.Profiler.Profile;
using JetBrains.ProfilingInstance;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  internal class MainThreadResultHandler : IProfilerResultsHandler
  {
    private readonly IThreading myThreading;
    private readonly IProfilerResultsHandler myHandler;

    public MainThreadResultHandler(IThreading threading, IProfilerResultsHandler handler)
    {
      myThreading = threading;
      myHandler = handler;
    }
      
    public void OnHostAlert(AlertEventArgs args)
    {
      // GetCurrentMethod runs on the caller's thread before queueing, so the label names this
      // wrapper method, e.g. its text contains "OnHostAlert".
      myThreading.ExecuteOrQueue(MethodBase.GetCurrentMethod().ToString(), () => myHandler.OnHostAlert(args));
    }

    public void OnCoreAlert(AlertEventArgs args, int processId, string executable)
    {
      myThreading.ExecuteOrQueue(MethodBase.GetCurrentMethod().ToString(), () => myHandler.OnCoreAlert(args, processId, executable));
    }

    public void OnCoreConnected(CoreIdentity coreIdentity, ProfileeProcessInfo profileeProcessInfo)
    {
      myThreading.ExecuteOrQueue(MethodBase.GetCurrentMethod().ToString(), () => myHandler.OnCoreConnected(coreIdentity, profileeProcessInfo));
    }

    public void OnLogDone(LogDoneEventArgs args, ProfileeProcessInfo processInfo)
    {
      myThreading.ExecuteOrQueue(MethodBase.GetCurrentMethod().ToString(), () => myHandler.OnLogDone(args, processInfo));
    }

    public void OnSnapshotDone(SnapshotDoneEventArgs args, ProfileeProcessInfo processInfo)
    {
      myThreading.ExecuteOrQueue(MethodBase.GetCurrentMethod().ToString(), () => myHandler.OnSnapshotDone(args, processInfo));
    }

    public void OnProfilingFinished(ExitCodeGetter exitCodeGetter)
    {
      myThreading.ExecuteOrQueue(MethodBase.GetCurrentMethod().ToString(), () => myHandler.OnProfilingFinished(exitCodeGetter));
    }
  }
}
