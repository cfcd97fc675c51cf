/*
 * Mirrors the notifications of every unit test session into one solution-wide coverage sink. For
 * each created session it watches that session's notification sink and adds each notification with
 * the session name as a text prefix. It removes the notification again when the notification's
 * lifetime ends.
 */
using JetBrains.Application.Threading;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.Util;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.SolutionCoverage
{
  [SolutionComponent]
  internal class SolutionCoverageNotificationsSink : NotificationsSink, ISolutionCoverageNotificationsSink
  {
    public SolutionCoverageNotificationsSink(
      Lifetime lifetime,
      IUnitTestSessionNotificationSinksRegistry unitTestSessionNotificationSinksRegistry,
      IUnitTestSessionRepository unitTestSessionRepository,
      IThreading threading)
      : base(lifetime, threading)
    {
      // forwarding unit test session notifications to solution coverage notifications sink
      unitTestSessionRepository.SessionCreated.Advise(
        lifetime,
        session =>
        {
          var notificationsSink = unitTestSessionNotificationSinksRegistry.GetOrCreateNotificationsSink(session);
          notificationsSink.Notifications.ForEachItem(
            session.Lifetime,
            (notificationLifetime, notification) =>
            {
              // The prefix is fixed when the notification arrives: for a session named "Run", the
              // text "Building" becomes "Run: Building". The same pair instance is removed later,
              // so the removal matches the entry that was added.
              var notificationWithPrefix = Pair.Of(notification.First, session.Name.Value + ": " + notification.Second);
              AddNotificationInternal(notificationWithPrefix);
              notificationLifetime.AddAction(() => RemoveNotificationInternal(notificationWithPrefix));
            });
        });
    }
  }
}
