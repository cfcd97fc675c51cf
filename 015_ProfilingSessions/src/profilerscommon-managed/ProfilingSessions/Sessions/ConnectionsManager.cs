/*
 * Tracks connected measuring cores from a host subscription and turns their state changes into
 * events. The constructor follows Connections for the lifetime. Each added core goes to
 * OnCoreAdded, and its item lifetime calls OnCoreRemoved when it ends. myLiveCoresStates maps each
 * measuring core to its last recorded state and is guarded by a lock on itself. Queries copy keys
 * or values under that lock and run predicates outside it. ProfileStarted, ProfileFinished and
 * ProfileDropped fire on the calling thread. CoreStateChanged, ConnectionRemoved and
 * ConnectionsChanged go through ExecuteOrQueue. OnCoreRemoved records StateDisconnected rather
 * than deleting a core's entry, so ContainsCore and GetCoreGuid still see removed cores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Profile;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public partial class ConnectionsManager
  {
    public delegate void CoreStateChangedDelegate(
      ICoreHostProfile core,
      MeasureCoreHostProfileStates oldState,
      MeasureCoreHostProfileStates newState);

    public delegate void CoreAddedOrRemovedDelegate(ICoreHostProfile core);

    private static readonly ILogger Logger = JetBrains.Util.Logging.Logger.GetLogger(typeof(ConnectionsManager));

    /// <summary>
    /// Written only from OnCoreStateChanged, and only when the state actually changes; the first
    /// change also inserts the core.
    /// </summary>
    private readonly Dictionary<IMeasureCoreHostProfile, MeasureCoreHostProfileStates> myLiveCoresStates
      = new Dictionary<IMeasureCoreHostProfile, MeasureCoreHostProfileStates>();

    private readonly Lifetime myLifetime;
    private readonly IThreading myThreading;

    public ConnectionsManager(Lifetime lifetime, IThreading threading, IHostProfileSubscription subscription)
    {
      myLifetime = lifetime;
      myThreading = threading;

      // Free-threaded: these callbacks can arrive on any thread, which is why the dictionary is
      // locked. x is the item's lifetime, y the core.
      subscription.Connections.ForEachItemFreeThreaded(lifetime, (x, y) =>
      {
        OnCoreAdded(y);
        x.AddAction(() => OnCoreRemoved(y));
      });

      Logger.Info("Subscription done");
    }

    /// <summary>
    /// Every event starts with a no-op handler, so raising it never hits null.
    /// </summary>
    public event Action ConnectionsChanged = () => { };
    public event CoreAddedOrRemovedDelegate ProfileStarted = (hp) => { };
    public event CoreAddedOrRemovedDelegate ProfileFinished = (hp) => { };
    public event CoreAddedOrRemovedDelegate ProfileDropped = (hp) => { };
    public event CoreAddedOrRemovedDelegate ConnectionAdded = (hostProfile) => { };
    public event CoreAddedOrRemovedDelegate ConnectionRemoved = (hostProfile) => { };
    public event CoreStateChangedDelegate CoreStateChanged = (core, oState, nState) => { };


    public bool AllCoresStates(Predicate<MeasureCoreHostProfileStates> what)
    {
      List<MeasureCoreHostProfileStates> states;
      lock (myLiveCoresStates)
        states = myLiveCoresStates.Values.ToList();
      // The predicate runs outside the lock, so it may call back into this class. With no cores,
      // All returns true.
      return states.All(state => what(state));
    }

    public bool AllCores(Predicate<IMeasureCoreHostProfile> what)
    {
      List<IMeasureCoreHostProfile> cores;
      lock (myLiveCoresStates)
        cores = myLiveCoresStates.Keys.ToList();
      return cores.All(core => what(core));
    }

    public bool ContainsCore(int processId)
    {
      lock (myLiveCoresStates)
        return myLiveCoresStates.Keys.Any(core => processId == core.ProfileeProcessInfo.ProcessId);
    }

    public Guid? GetCoreGuid(int processId)
    {
      IMeasureCoreHostProfile core;
      lock (myLiveCoresStates)
        core = myLiveCoresStates.Keys.FirstOrDefault(c => c.ProfileeProcessInfo.ProcessId == processId);
      return core?.CoreIdentity.CoreGuid;
    }

    private void OnCoreRemoved(ICoreHostProfile core)
    {
      var perfCore = core as IMeasureCoreHostProfile;
      // Cores that are not measuring cores are ignored.
      if (perfCore == null)
        return;

      Logger.Info("---Removed Core [" + core.CoreIdentity.ProcessGuid + "] with state " + perfCore.MeasureState.Value);

      // Simulates a final move to StateDisconnected so a running core raises ProfileDropped. For
      // example, StateRunning → StateDisconnected is classified as dropped.
      if (perfCore.MeasureState.Value != MeasureCoreHostProfileStates.StateDisconnected)
      {
        OnCoreStateChanged(perfCore, perfCore.MeasureState.Value, MeasureCoreHostProfileStates.StateDisconnected);
      }

      // Queued after the state update above, so ConnectionRemoved follows any CoreStateChanged
      // dispatch for this core.
      myThreading.ExecuteOrQueue("CoreRemoved", () =>
      {
        ConnectionRemoved(perfCore);
        ConnectionsChanged();
      });
    }


    private void OnCoreStateChanged(ICoreHostProfile core,
      MeasureCoreHostProfileStates oldState, MeasureCoreHostProfileStates newState)
    {
      var perfCore = core as IMeasureCoreHostProfile;
      if (perfCore == null)
        return;

      Logger.Info("+/-OnCoreStateChanged, pid=" + core.ProfileeProcessInfo.ProcessId
                  + " : state " + oldState + "->" + newState);

      // Started means entering StateRunning or StateRunningMeasuring from any other state. A move
      // between those two, such as StateRunning → StateRunningMeasuring, fires none of the three
      // events.
      if ((newState == MeasureCoreHostProfileStates.StateRunningMeasuring ||
           newState == MeasureCoreHostProfileStates.StateRunning) &&
          (oldState != MeasureCoreHostProfileStates.StateRunningMeasuring &&
           oldState != MeasureCoreHostProfileStates.StateRunning))
      {
        ProfileStarted(core);
      }
      else if ((oldState == MeasureCoreHostProfileStates.StateRunningMeasuring ||
                oldState == MeasureCoreHostProfileStates.StateRunning) &&
               (newState == MeasureCoreHostProfileStates.StateRunningToCompleteMeasuring ||
                newState == MeasureCoreHostProfileStates.StateFinishing))
      {
        // Finished means leaving a running state for StateRunningToCompleteMeasuring or
        // StateFinishing.
        ProfileFinished(core);
      }
      else if ((oldState == MeasureCoreHostProfileStates.StateRunningMeasuring ||
                oldState == MeasureCoreHostProfileStates.StateRunning) &&
               (newState == MeasureCoreHostProfileStates.StateRunningToDropMeasuring ||
                newState == MeasureCoreHostProfileStates.StateDisconnected))
      {
        // Dropped means leaving a running state for StateRunningToDropMeasuring or
        // StateDisconnected. Any other transition fires no profile event.
        ProfileDropped(core);
      }

      // When the old and new states are equal, none of the branches above can match, so such a
      // call changes nothing.
      if (oldState != newState)
      {
        myThreading.ExecuteOrQueue("CoreStateChanged", () => CoreStateChanged(core, oldState, newState));
        lock (myLiveCoresStates)
          myLiveCoresStates[perfCore] = newState;
      }
    }
  }
}
