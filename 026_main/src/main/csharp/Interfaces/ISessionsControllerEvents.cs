/*
 * Two views of session data. The events interface exposes a mutable session collection and a
 * controller for the active subscription count. The facade offers only a read-only collection and
 * a provider.
 */
using JetBrains.Common.Util.DataPipes;
using JetBrains.DataFlow;

namespace DPA.Plugin.Interfaces {
  public interface ISessionsControllerEvents {
    ICollectionEvents<ISession> Sessions { get; }
    IAsyncDataController<int> ActiveSubscriptionsCount { get; }
  }

  public interface ISessionsControllerFacade {
    IReadonlyCollectionEvents<ISession> Sessions { get; }
    IAsyncDataProvider<int> ActiveSubscriptionsCount { get; }
  }
}
