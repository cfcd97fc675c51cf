/*
 * Hands out one NotificationsSink per unit test session id. The sink is created on first request
 * under myAccess and removed from the map when the session's lifetime ends; the sink's own list is
 * bound to that same lifetime.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.UnitTestFramework.Session;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model
{
  [SolutionComponent]
  internal class UnitTestSessionNotificationSinksRegistry : IUnitTestSessionNotificationSinksRegistry
  {
    private readonly IThreading myThreading;
    private readonly object myAccess = new object();
    private readonly IDictionary<string, INotificationsSink> myNotificationSinks = new Dictionary<string, INotificationsSink>();

    public UnitTestSessionNotificationSinksRegistry(IThreading threading)
    {
      myThreading = threading;
    }

    public INotificationsSink GetOrCreateNotificationsSink([NotNull] IUnitTestSession session)
    {
      lock (myAccess)
      {
        INotificationsSink sink;
        if (myNotificationSinks.TryGetValue(session.Id, out sink)) return sink;

        sink = new NotificationsSink(session.Lifetime, myThreading);
        myNotificationSinks[session.Id] = sink;

        // This callback runs later, outside the enclosing lock scope, so it takes myAccess itself
        // before removing the entry.
        session.Lifetime.AddAction(() =>
        {
          lock (myAccess) myNotificationSinks.Remove(session.Id);
        });

        return sink;
      }
    }
  }
}
