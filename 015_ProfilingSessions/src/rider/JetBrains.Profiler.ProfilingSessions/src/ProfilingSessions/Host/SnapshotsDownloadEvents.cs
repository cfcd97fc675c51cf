/*
 * Turns the operation signals of each host connection into snapshot download events. StartSession,
 * Progress and FinishSession raise SnapshotStarted, SnapshotStateChanged and SnapshotFinished, and
 * a set of active cores decides when QueueEnded fires. Each subscription lasts for its
 * connection's own lifetime within the constructor's lifetime.
 */
using System;
using System.Collections.Generic;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Profile;

namespace JetBrains.DotTrace.Ide.Rider
{
  public class SnapshotsDownloadEvents
  {
    public delegate void CoreChangedDelegate();

    public delegate void SnapshotDownloadStartedDelegate(ICoreHostProfile core);

    public delegate void SnapshotDownloadFinishedDelegate(ICoreHostProfile core);

    public delegate void SnapshotStateChangedDelegate(ICoreHostProfile core, double progress);
    
    public event CoreChangedDelegate QueueEnded;
    /// <summary>
    /// Cores with an active download; it is a HashSet, so a repeated start for the same core is
    /// stored once.
    /// </summary>
    private readonly ICollection<ICoreHostProfile> mySelectedProgressors = new HashSet<ICoreHostProfile>();
    /// <summary>
    /// The no-op initial handlers let these events be raised without a null check; QueueEnded has
    /// none, hence its ?.Invoke.
    /// </summary>
    public event SnapshotDownloadStartedDelegate SnapshotStarted = core => {};
    public event SnapshotDownloadFinishedDelegate SnapshotFinished = core => {};
    public event SnapshotStateChangedDelegate SnapshotStateChanged = (core, progress) => {};

    public SnapshotsDownloadEvents(Lifetime lifetime, IHostProfileSubscription host)
    {
      host.Connections.ForEachItemFreeThreaded(lifetime, (lifetime1, bridge) =>
      {
        bridge.Operation.Advise(lifetime1, args =>
        {
          switch (args.Action) {
            case StartProgressFinish.StartSession:
              AddProgressor(bridge.ProfileeProcessInfo.ProcessId, bridge);
              break;
            case StartProgressFinish.Progress:
              UpdateProgressor(bridge, args.Progress);
              break;
            case StartProgressFinish.FinishSession:
              RemoveProgressor(bridge);
              break;
            default:
              throw new ArgumentOutOfRangeException();
          }
        });
      });
    }

    private void AddProgressor(int processId, ICoreHostProfile core)
    {
      // A core whose process id is 0 still raises SnapshotStarted but is not tracked, so it never
      // holds back QueueEnded.
      if (processId != 0)
        mySelectedProgressors.Add(core);

      SnapshotStarted(core);

    }

    private void RemoveProgressor(ICoreHostProfile core)
    {
      mySelectedProgressors.Remove(core);

      SnapshotFinished(core);

      // Fires after every finish that leaves the set empty, including the finish of an untracked
      // core.
      if (mySelectedProgressors.Count == 0) QueueEnded?.Invoke();
    
    }

    private void UpdateProgressor(ICoreHostProfile id, double progress)
    {
      SnapshotStateChanged?.Invoke(id, progress);
    }
  }


}
