/*
 * Tracks the measure-capable profiler cores reported by a connections manager, along with each
 * core's latest measure state and which core is currently selected. The handlers subscribed in the
 * constructor each assert the main thread and add, remove or update entries in one dictionary.
 * They then raise a change notification so the derived process list refreshes. Selecting a core,
 * directly or by identity or process id, first checks that it is in the dictionary, then fires the
 * current-core events. Removing the selected core moves the selection to another remaining core,
 * or to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.Threading;
using JetBrains.Common.Util;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Profiler.Identities;
using JetBrains.Profiler.Profile;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.Profiler.ProfilingSessions.Core
{
  public class SelectedCoreContainer
  {
    private static readonly ILogger ourLogger = Logger.GetLogger(typeof(SelectedCoreContainer));

    public delegate void CoreChangedDelegate(ICoreHostProfile core);

    public delegate void CoreStateChangedDelegate(ICoreHostProfile core, MeasureCoreHostProfileStates oldstate,
      MeasureCoreHostProfileStates state);

    private readonly IThreading myThreading;

    private ConnectionInfoAdapter myCurrentVm;

    /// <summary>
    /// Wraps myLiveCores, which is changed in place, so the handlers call RaiseChanged after each
    /// change to make it visible to consumers of Processes.
    /// </summary>
    private readonly IDataController<Dictionary<ConnectionInfoAdapter, MeasureCoreHostProfileStates>>
      myLiveCoresController;

    /// <summary>
    /// Each value is the last state reported through the state-changed handler; it starts at
    /// NOT_INITALIZED when the core is added.
    /// </summary>
    private readonly Dictionary<ConnectionInfoAdapter, MeasureCoreHostProfileStates> myLiveCores =
      new Dictionary<ConnectionInfoAdapter, MeasureCoreHostProfileStates>();

    /// <summary>
    /// Both events start with empty handlers, so raising them needs no null check.
    /// </summary>
    public event CoreStateChangedDelegate CurrentCoreStateChanged = (core, oldstate, state) => { };
    public event CoreChangedDelegate CurrentCoreChanged = core => { };

    public SelectedCoreContainer(ConnectionsManager connections, IThreading threading)
    {
      myThreading = threading;
      connections.ConnectionAdded += OnCoreAdded;
      connections.ConnectionRemoved += OnCoreRemoved;
      connections.CoreStateChanged += ConnectionsOnCoreStateChanged;
      myLiveCoresController = myLiveCores.AsDataController();

      // Exposes only the dictionary's keys, derived from the controller, so it follows each
      // RaiseChanged.
      Processes = myLiveCoresController.Transform(c => c.Keys);
    }

    public bool HaveAnyConnection => myLiveCores.Count > 0;

    public int Count => myLiveCores.Count;

    /// <summary>
    /// Reads each core's own MeasureState value rather than the state cached in myLiveCores.
    /// </summary>
    public bool AnyApiControl => myLiveCores.Keys.Any(coreAdapter =>
      coreAdapter.Core.MeasureState.Value == MeasureCoreHostProfileStates.CAPTURING);

    public bool Contains(int pid) => myLiveCores.Keys.FirstOrDefault(elem => elem.Core.ProfileeProcessInfo.ProcessId == pid) != null;

    public bool Contains(Guid coreGuid) => myLiveCores.Keys.FirstOrDefault(elem => elem.Core.CoreIdentity.ProcessGuid == coreGuid) != null;

    /// <summary>
    /// Throws ArgumentException for an adapter not in the dictionary; returns true only when the
    /// cached state is CORE_READY.
    /// </summary>
    public bool IsActiveCore(ConnectionInfoAdapter core)
    {
      MeasureCoreHostProfileStates val;
      if (!myLiveCores.TryGetValue(core, out val))
      {
        throw new ArgumentException("Core is not contained in the list of LiveCores");
      }

      return val == MeasureCoreHostProfileStates.CORE_READY;
    }

    /// <summary>
    /// Unlike the adapter overload, an unknown identity returns false instead of throwing.
    /// </summary>
    public bool IsActiveCore(CoreIdentity id)
    {
      ConnectionInfoAdapter val = myLiveCores.Keys.FirstOrDefault(cad =>
        cad.Core.CoreIdentity.Equals(id));

      return val != null && myLiveCores[val] == MeasureCoreHostProfileStates.CORE_READY;
    }

    public IDataProvider<IEnumerable<ConnectionInfoAdapter>> Processes { get; }

    /// <summary>
    /// Uses the dictionary indexer, so an unknown adapter throws KeyNotFoundException.
    /// </summary>
    public MeasureCoreHostProfileStates GetState(ConnectionInfoAdapter core)
    {
      return myLiveCores[core];
    }

    /// <summary>
    /// An unknown identity maps to CORE_ERROR instead of throwing.
    /// </summary>
    public MeasureCoreHostProfileStates GetState(CoreIdentity id)
    {
      ConnectionInfoAdapter val = myLiveCores.Keys.FirstOrDefault(cad =>
        cad.Core.CoreIdentity.Equals(id));
      if (val == null)
      {
        return MeasureCoreHostProfileStates.CORE_ERROR;
      }

      return myLiveCores[val];
    }

    public ConnectionInfoAdapter Current
    {
      get => myCurrentVm;
      set
      {
        // Null clears the selection with no membership check; a non-null value must equal an
        // existing key, or the setter throws before any state changes.
        if (value != null)
        {
          ConnectionInfoAdapter val = myLiveCores.Keys.FirstOrDefault(adapter => adapter.Equals(value));
          if (val == null)
          {
            throw new ArgumentOutOfRangeException("id",
              "CoreID [" + value.Core.CoreIdentity.ToLog() +
              "] is not contained in the list of LIVE cores");
          }
        }

        myCurrentVm = value;
        ourLogger.Info("Setting new Core. Id=" + (value != null ? value.Core.CoreIdentity.ToLog() : "NULL"));
        // Subscribers first get the new core, or null. For a non-null core they then get a state
        // event whose old and new states are both the cached state, so they can sync without a
        // real transition.
        CurrentCoreChanged(value?.Core);
        if (value != null)
        {
          MeasureCoreHostProfileStates val2 = myLiveCores[value];
          CurrentCoreStateChanged(value.Core, val2, val2);
        }
      }
    }


    public void SetCore(CoreIdentity id)
    {
      ConnectionInfoAdapter found = myLiveCores.Keys.FirstOrDefault(adapter => adapter.Core.CoreIdentity.Equals(id));
      // The throw expression runs before the setter, so a missing identity leaves Current
      // unchanged.
      Current = found ?? throw new ArgumentOutOfRangeException("id",
        "CoreID [" + id.ToLog() + "] is not contained in the list of LIVE cores");
    }

    public void SetCore(int pid)
    {
      ConnectionInfoAdapter found = myLiveCores.Keys.FirstOrDefault(adapter => adapter.Core.ProfileeProcessInfo.ProcessId == pid);
      Current = found ?? throw new ArgumentOutOfRangeException("id",
        "CoreID [" + pid + "] is not contained in the list of LIVE cores");
    }

    /// <summary>
    /// Cores that are not IMeasureCoreHostProfile are ignored. Dictionary.Add throws if an equal
    /// adapter is already present.
    /// </summary>
    private void OnCoreAdded(ICoreHostProfile core)
    {
      myThreading.AssertMainThread();
      var measureCore = core as IMeasureCoreHostProfile;
      if (measureCore == null)
      {
        return;
      }

      var conn = new ConnectionInfoAdapter(measureCore);
      myLiveCores.Add(conn, MeasureCoreHostProfileStates.NOT_INITALIZED);
      // A new core becomes current only when nothing is selected, so the first connected core is
      // auto-selected and later ones are not.
      if (Current == null)
      {
        ourLogger.Info("Current == null while added core: " + core.ProfileeProcessInfo.Executable);
        Current = conn;
      }
      myLiveCoresController.RaiseChanged();
    }

    private void OnCoreRemoved(ICoreHostProfile core)
    {
      myThreading.AssertMainThread();
      var measureCore = core as IMeasureCoreHostProfile;
      if (measureCore == null)
      {
        return;
      }

      // Matches on process GUID rather than adapter equality, because the incoming core is not
      // wrapped in an adapter.
      ConnectionInfoAdapter val = myLiveCores.Keys.FirstOrDefault(elem =>
        elem.Core.CoreIdentity.ProcessGuid == core.CoreIdentity.ProcessGuid);
      if (val != null)
      {
        myLiveCores.Remove(val);
        if (val == Current)
        {
          // Falls back to whichever key enumerates first, or to null when none remain. For
          // example, with A current and B also live, removing A makes B current and fires
          // CurrentCoreChanged for B.
          Current = myLiveCores.Keys.FirstOrDefault();
        }
      }
      // Raised even when no entry matched.
      myLiveCoresController.RaiseChanged();
    }

    private void ConnectionsOnCoreStateChanged(ICoreHostProfile core, MeasureCoreHostProfileStates a,
      MeasureCoreHostProfileStates newState)
    {
      myThreading.AssertMainThread();
      var measureCore = core as IMeasureCoreHostProfile;
      if (measureCore == null)
      {
        return;
      }

      // A state change for an untracked core updates nothing and fires no current-core event, but
      // still signals a change.
      ConnectionInfoAdapter val = myLiveCores.Keys.FirstOrDefault(elem =>
        elem.Core.CoreIdentity.ProcessGuid == core.CoreIdentity.ProcessGuid);
      if (val != null)
      {
        myLiveCores[val] = newState;
      }

      // Forwards the previous state as reported by the connections manager, not the cached value
      // it replaced.
      if (Current != null && val != null && Current == val)
      {
        CurrentCoreStateChanged(core, a, newState);
      }

      myLiveCoresController.RaiseChanged();
    }
  }
}
