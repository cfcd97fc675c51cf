/*
 * Holds the state that SessionsController shares with its consumers: the live session collection
 * and the count of active child-monitor subscriptions, starting at zero. Consumers get them
 * read-only through the facade interface and writable through the events interface.
 */
using DPA.Plugin.Interfaces;
using JetBrains.Annotations;
using JetBrains.Common.Util.DataPipes;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;

namespace DPA.Plugin.Implementation
{
  [UsedImplicitly]
  internal class SessionsControllerEvents : ISessionsControllerFacade, ISessionsControllerEvents
  {
    private readonly ICollectionEvents<ISession> mySessions;

    IReadonlyCollectionEvents<ISession> ISessionsControllerFacade.Sessions => mySessions;
    ICollectionEvents<ISession> ISessionsControllerEvents.Sessions => mySessions;

    IAsyncDataProvider<int> ISessionsControllerFacade.ActiveSubscriptionsCount => myActiveSubscriptionsCount;
    IAsyncDataController<int> ISessionsControllerEvents.ActiveSubscriptionsCount => myActiveSubscriptionsCount;

    private readonly IAsyncDataController<int> myActiveSubscriptionsCount = DataProviders.CreateAsync(0);

    public SessionsControllerEvents(Lifetime lifetime)
    {
      // The collection is bound to a lifetime nested under the constructor's.
      mySessions = new ListEvents<ISession>(Lifetime.Define(lifetime, "SessionsControllerEvents").Lifetime, "ActiveSessions");
    }
  }
}
