/*
 * Builds a process tree from a provider's start and stop events and lets callers subscribe to a
 * root process, getting each descendant they accept. Event handlers, subscription changes and the
 * periodic check all take the same lock, so the tree, the subscriber set and the ahead marks only
 * change under it. When a subscription names a process not yet seen, a stub is created and marked
 * with a timestamp. A start event for that id or for a child of it clears the mark, and a
 * background loop treats marks older than ten seconds as stopped processes. Each subscriber keeps
 * the ids it watches and signals completion once that set empties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DPA.Plugin.EtwStreamingDal;
using DPA.Plugin.Interfaces;
using JetBrains.Annotations;
using JetBrains.Common.Util.Tasks;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace DPA.Plugin.Implementation
{
  public class ChildProcessesMonitor : IChildProcessesMonitor
  {
    private static readonly ILogger ourLogger = Logger.GetLogger<ChildProcessesMonitor>();
    private static readonly TimeSpan ourAheadMarkCheckInterval = TimeSpan.FromMilliseconds(1000);
    private static readonly TimeSpan ourAheadKillInterval = TimeSpan.FromMilliseconds(10000);
    [NotNull] private readonly object myLockObject = new object();
    private readonly HashSet<Subscriber> mySubscribers = new HashSet<Subscriber>();
    private readonly ITaskScheduler myTaskScheduler;
    private readonly ProcessTree myProcessTree = new ProcessTree();
    private readonly Dictionary<int, DateTime> myAheadCreatedMarks = new Dictionary<int, DateTime>();
    private readonly AsyncLifetime myProcessingLifetime;

    public ChildProcessesMonitor(Lifetime lifetime, [NotNull] IProcessesDataProvider processesDataProvider,
      [NotNull] ITaskScheduler taskScheduler)
    {
      myTaskScheduler = taskScheduler ?? throw new ArgumentNullException(nameof(taskScheduler));

      processesDataProvider.OnProcessStart.Advise(lifetime, start =>
      {
        lock (myLockObject)
          OnProcessStart(start.ProcessId, start.CreationTime, start.ParentProcessId, start.ImageName);
      });

      processesDataProvider.OnProcessStop.Advise(lifetime, stop =>
      {
        lock (myLockObject)
          OnProcessStop(stop.ProcessId);
      });

      // If the provider fails to start, the error is logged rather than thrown, so construction
      // finishes and the ahead-mark loop still runs.
      try
      {
        processesDataProvider.StartProcessing();
      }
      catch (Exception e)
      {
        ourLogger.Error(e);
      }

      myProcessingLifetime = new AsyncLifetime(lifetime, "ChildProcessesMonitor processing");
      CheckAheadMarksAsync();
    }

    private async void CheckAheadMarksAsync()
    {
      try
      {
        while (myProcessingLifetime.Instance.IsAlive)
        {
          // Ending the processing lifetime cancels this delay, and the loop exits through the
          // OperationCanceledException handler.
          await Task.Delay(ourAheadMarkCheckInterval, myProcessingLifetime.Token).ConfigureAwait(false);
          // The check runs on the injected scheduler instead of the delay's continuation thread.
          await myTaskScheduler.Schedule(myProcessingLifetime, _ =>
          {
            CheckAheadMarks();
          }).ConfigureAwait(false);
        }
      }
      catch (OperationCanceledException)
      {
        ourLogger.Trace("Operation canceled");
      }
      catch (Exception e)
      {
        ourLogger.Error(e);
        throw;
      }

      ourLogger.Verbose("CheckAheadMarksAsync finished");
    }

    private void CheckAheadMarks()
    {
      lock (myLockObject)
      {
        var killTimestamp = DateTime.UtcNow - ourAheadKillInterval;
        // Only the first expired mark is handled per pass, so with three stale marks the last one
        // is cleared about two seconds after the first.
        var keyValuePair = myAheadCreatedMarks.FirstOrNull(f => f.Value < killTimestamp);
        if (keyValuePair.HasValue)
        {
          ourLogger.Warn("No process created for ahead mark. pid:{0} ", keyValuePair.Value.Key);
          // Handling the stub as a stop clears its mark, updates the tree and drops subscribers
          // that became idle.
          OnProcessStop(keyValuePair.Value.Key);
        }
      }
    }

    public MonitoringProcessInfo StartChildProcessesMonitoring(int processId, Lifetime lifetime,
      Func<MonitoringProcessInfo, bool> onChildProcess, Action onSubscriptionFinished)
    {
      lock (myLockObject)
      {
        ourLogger.Verbose("StartChildProcessesMonitoring processId:{0}", processId);
        var rootProcess = myProcessTree.GetProcess(processId);
        if (rootProcess == null)
        {
          ourLogger.Trace("No process found, create ahead");
          // The stub lets a subscriber attach before the start event for this id arrives.
          rootProcess = myProcessTree.CreateProcessStub(processId);
          myAheadCreatedMarks.Add(processId, DateTime.UtcNow);
        }

        var subscriber = new Subscriber(lifetime, rootProcess, onChildProcess, onSubscriptionFinished, myProcessTree);
        mySubscribers.Add(subscriber);

        // Ending the caller's lifetime removes the subscriber even if it never became idle.
        lifetime.OnTermination(() => StopMonitoring(subscriber));

        return rootProcess;
      }
    }

    private void StopMonitoring(Subscriber subscriber)
    {
      lock (myLockObject)
      {
        ourLogger.Trace("Remove subscriber {0}", subscriber.GetHashCode());
        mySubscribers.Remove(subscriber);
      }
    }

    private void OnProcessStart(int processId, DateTime creationTime, int parentProcessId, string imageName)
    {
      ourLogger.Verbose("OnProcessStart processId:{0}, imageName {1}, parentProcessId {2}", processId, imageName,
        parentProcessId);
      // A start of either the process itself or a child of it confirms an ahead stub, so both ids
      // are cleared.
      TryRemoveAheadMark(processId);
      TryRemoveAheadMark(parentProcessId);
      var process = myProcessTree.OnProcessStart(processId, creationTime, imageName, parentProcessId);
      // The loop runs over a copy because a callback on this thread can re-enter the lock and
      // remove a subscriber while it runs.
      foreach (var monitor in mySubscribers.ToList())
      {
        monitor.OnProcessStart(process, parentProcessId);
      }
    }

    private void TryRemoveAheadMark(int processId)
    {
      if (!myAheadCreatedMarks.ContainsKey(processId))
        return;
      ourLogger.Trace("Ahead created process found");
      myAheadCreatedMarks.Remove(processId);
    }

    private void OnProcessStop(int processId)
    {
      ourLogger.Verbose("OnProcessStop processId:{0}", processId);
      TryRemoveAheadMark(processId);
      myProcessTree.OnProcessStop(processId);
      // Subscribers whose watched set emptied are dropped only after the tree has handled the
      // stop.
      mySubscribers.RemoveWhere(f => f.IsIdle);
    }

    /// <summary>
    /// Tracks one subscription: the root plus each descendant the callback accepts, where a child
    /// is only offered if its parent is watched.
    /// </summary>
    private sealed class Subscriber
    {
      private readonly Lifetime mySessionLifetime;
      private readonly Func<MonitoringProcessInfo, bool> myOnChildProcess;
      private readonly Action myOnSubscriptionFinished;
      private readonly HashSet<int> myProcessesToMonitor = new HashSet<int>();

      public Subscriber(Lifetime sessionLifetime, MonitoringProcessInfo rootProcess,
        Func<MonitoringProcessInfo, bool> onChildProcess, Action onSubscriptionFinished, ProcessTree processTree)
      {
        ourLogger.Trace("Create subscriber {0} for process {1}", GetHashCode(), rootProcess.ProcessId);
        mySessionLifetime = sessionLifetime;
        myOnChildProcess = onChildProcess;
        myOnSubscriptionFinished = onSubscriptionFinished;
        MonitorProcess(rootProcess);
        // The existing subtree is walked only through accepted children, so the descendants of a
        // rejected child are never offered.
        AddChildProcessTree(rootProcess);

        void AddChildProcessTree(MonitoringProcessInfo process)
        {
          foreach (var child in processTree.GetChildren(process.ProcessId))
          {
            if (AddChildProcess(child))
              AddChildProcessTree(child);
          }
        }
      }

      private void MonitorProcess(MonitoringProcessInfo process)
      {
        // The intersected lifetime ends with the process or the session, whichever comes first;
        // the id is added only while both are alive, and RemoveProcess runs when either ends.
        process.Lifetime.Intersect(mySessionLifetime)
          .TryBracket(() =>
          {
            ourLogger.Trace("Process is alive, add to monitoring");
            myProcessesToMonitor.Add(process.ProcessId);
          }, () => RemoveProcess(process));
      }


      public void OnProcessStart(MonitoringProcessInfo process, int parentProcessId)
      {
        ourLogger.Trace("subscriber {0}: Child process started {1} parent {2}", GetHashCode(), process.ProcessId,
          parentProcessId);
        // Example: watching {10}, a start of 12 with parent 10 is offered; a later start of 13
        // with parent 12 is offered only if 12 was accepted.
        if (!myProcessesToMonitor.Contains(parentProcessId))
        {
          ourLogger.Trace("no parent process monitoring");
          return;
        }

        AddChildProcess(process);
      }

      private bool AddChildProcess(MonitoringProcessInfo process)
      {
        ourLogger.Verbose("subscriber {0}: child process {1}", GetHashCode(), process.ProcessId);
        if (myOnChildProcess(process))
        {
          MonitorProcess(process);
          return true;
        }

        return false;
      }


      private void RemoveProcess(MonitoringProcessInfo process)
      {
        ourLogger.Trace("subscriber {0}: process {1} has exited, remove from monitoring", GetHashCode(),
          process.ProcessId);
        myProcessesToMonitor.Remove(process.ProcessId);
        // Once the last watched id is gone, the subscriber marks itself idle so OnProcessStop can
        // drop it, and it notifies the caller.
        if (myProcessesToMonitor.Count == 0)
        {
          ourLogger.Trace("subscriber {0}: nothing to monitor", GetHashCode());
          IsIdle = true;
          myOnSubscriptionFinished();
        }
      }

      public bool IsIdle { get; private set; }
    }
  }
}
