/*
 * Turns a per-process named Windows event into a one-shot "disable" signal for the profiler. The
 * constructor builds the event name from the process id and start time. If the event already
 * existed, profiling counts as disabled at once. Otherwise it subscribes to the streaming provider
 * and to the event. Each callback sets a volatile flag and calls TryRaise, which fires
 * DpaDisableRequested after a disable request, waiting for rundown when the session header asks
 * for it.
 */
using System.Threading;
using DPA.Plugin.EtwStreamingDal;
using DPA.Plugin.Interfaces;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;
using JetBrains.Util.Threading;

namespace DPA.Plugin.Implementation
{
  [UsedImplicitly]
  public class WindowsDisableMonitor : IDisableMonitor
  {
    private static readonly ILogger ourLogger = Logger.GetLogger<WindowsDisableMonitor>();
    private volatile bool myDisableRequested;
    private volatile bool myRundownFinished;
    private volatile bool myRundownWaitRequired;

    [NotNull] private readonly string myEventName;

    public WindowsDisableMonitor(Lifetime lifetime, [NotNull] ProcessInfo processInfo, IStreamingDataProvider streamingDataProvider)
    {
      // With no pid or start time no name can be built, so DpaDisableRequested stays null and
      // IsDpaDisabled stays false.
      if(!processInfo.ProcessId.HasValue)
      {
        ourLogger.Info("Dpa profiler monitoring for process:{0}", processInfo.ExePath);
        return;
      }

      if (!processInfo.ProcessStartTime.HasValue)
      {
        ourLogger.Info("Dpa profiler monitoring for process pid:{0}", processInfo.ProcessId);
        return;
      }

      // For pid 1234 this gives JBDpa_Disable_1234_ plus the start time's file time in lowercase
      // hex, so a later process reusing the pid gets another name.
      myEventName = $"JBDpa_Disable_{processInfo.ProcessId.Value}_{processInfo.ProcessStartTime.Value.ToFileTime():x}";
      var profilingEvent = new System.Threading.EventWaitHandle(false, EventResetMode.ManualReset, myEventName, out var ownedByMe);
      // ownedByMe is false when the event already existed, so the handle is closed and nothing is
      // subscribed.
      IsDpaDisabled = !ownedByMe;
      if(!ownedByMe)
      {
        ourLogger.Info("Dpa disabled: {0}", myEventName);
        profilingEvent.Close();
      }
      else
      {
        ourLogger.Verbose("Dpa enabled: {0}", myEventName);

        streamingDataProvider.RundownFinished.Advise(lifetime, _ =>
        {
          myRundownFinished = true;
          TryRaise();
        });

        streamingDataProvider.StreamingFinished.Advise(lifetime, _ => profilingEvent.Close());

        streamingDataProvider.OnSessionHeader.Advise(lifetime, (SessionHeader header) =>
        {
          myRundownWaitRequired = header.WithRundown;
          TryRaise();
        });

        profilingEvent.ToTask(cancellationToken: lifetime.ToCancellationToken()).ContinueWith(f =>
        {
          // Cancellation when the lifetime ends, or a fault, is not a disable request.
          if(f.IsCanceled || f.IsFaulted)
            return;

          ourLogger.Info("Dpa disable requested: {0}", myEventName);
          myDisableRequested = true;
          TryRaise();
        });
      }

      DpaDisableRequested = new SimpleSignal(lifetime, myEventName);
    }

    private void TryRaise()
    {
      if(!myDisableRequested)
        return;
      IsDpaDisabled = true;
      // IsDpaDisabled is already set; firing waits until the RundownFinished callback calls
      // TryRaise again.
      if(myRundownWaitRequired && !myRundownFinished)
        return;
      if(DpaDisableRequested == null)
        return;

      ourLogger.Info("Dpa disable raised: {0}", myEventName);
      DpaDisableRequested.Fire();
      // Clearing the signal makes later TryRaise calls stop at the null check, so it fires at most
      // once.
      DpaDisableRequested = null;
    }

    public bool IsDpaDisabled { get; private set; }
    public ISimpleSignal DpaDisableRequested { get; private set; }
  }
}
