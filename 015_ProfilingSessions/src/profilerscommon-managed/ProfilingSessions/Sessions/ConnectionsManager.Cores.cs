using JetBrains.Application.Threading;
using JetBrains.Profiler.Profile;
using JetBrains.Util;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public partial class ConnectionsManager
  {
    private void OnCoreAdded(ICoreHostProfile core)
    {
      var perfCore = core as IMeasureCoreHostProfile;
      if (perfCore == null)
        return;

      Logger.Info("+++Added Core [" + core.CoreIdentity.ProcessGuid + "] with state " + perfCore.MeasureState.Value);

      // The states map is locked, because state changes are advised below and may arrive on
      // another thread.
      lock (myLiveCoresStates)
        myLiveCoresStates[perfCore] = perfCore.MeasureState.Value;
      perfCore.MeasureState.Change.Advise(myLifetime, args => OnCoreStateChanged(perfCore, args.Old, args.New));

      // The subscribers to ConnectionAdded assert the main thread, so the event is raised through
      // ExecuteOrQueue.
      myThreading.ExecuteOrQueue("CoreAdded", () =>
      {
        ConnectionAdded(perfCore);
        ConnectionsChanged();
      });
    }
  }
}
