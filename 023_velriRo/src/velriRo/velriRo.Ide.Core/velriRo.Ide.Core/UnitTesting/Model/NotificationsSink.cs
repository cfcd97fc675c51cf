/*
 * Keeps the live list of notifications shown for a unit test session, and merges identical (type,
 * message) pairs with a counter so each pair appears once however many sources raised it. Public
 * Add methods wrap the text in a pair and hand it to AddNotificationInternal, mostly through
 * myThreading.ExecuteOrQueue; operation names get a "..." suffix. Removal follows the end of a
 * task or lifetime, and RemoveNotificationInternal takes a pair off the list only when its counter
 * falls to zero. ClearErrorsAndWarnings removes errors and warnings at once but leaves operations
 * in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.Threading;
using JetBrains.Annotations;
using JetBrains.Common.Util;
using JetBrains.DataFlow;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Threading;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model
{
  internal class NotificationsSink : INotificationsSink
  {
    private readonly IThreading myThreading;
    /// <summary>
    /// Counts how many times each pair is currently raised. A key exists exactly when the pair is
    /// in myNotifications, because the internal add and remove methods and ClearErrorsAndWarnings
    /// always change both together.
    /// </summary>
    private readonly IDictionary<Pair<NotificationType, string>, int> myGroupedNotificationsCounters;
    /// <summary>
    /// Outside callers get the list read-only; every change made here passes this token, and that
    /// is what lets this class mutate it.
    /// </summary>
    private readonly DataFlow.StandardPreconditions.ReadonlyToken myReadonlyToken;
    private readonly ListEvents<Pair<NotificationType, string>> myNotifications;

    public NotificationsSink(Lifetime lifetime, IThreading threading)
    {
      myThreading = threading;

      myReadonlyToken = new DataFlow.StandardPreconditions.ReadonlyToken("NotificationsSink.ReadonlyToken");
      myGroupedNotificationsCounters = new Dictionary<Pair<NotificationType, string>, int>();
      myNotifications =
        new ListEvents<Pair<NotificationType, string>>(lifetime, "NotificationsSink.Notifications").EnsureReadonly(myReadonlyToken);
    }

    [UsedImplicitly]
    public IReadonlyListEvents<Pair<NotificationType, string>> Notifications => myNotifications;

    public void AddOperationNotification(string operationName, System.Threading.Tasks.Task operationTask)
    {
      myThreading.ExecuteOrQueue("NotificationsSink.AddOperationNotification.Task", () =>
      {
        // A task that has already finished never shows a notification, so nothing is added that
        // would be left waiting for a continuation.
        if (operationTask.IsCompleted) return;

        // Each call gets its own lifetime, so the end of this task removes exactly one count of
        // the pair.
        var operationLifetimeDef = Lifetime.Define(Lifetime.Eternal);
        var notification = Pair.Of(NotificationType.Operation, operationName + "...");
        AddNotificationInternal(notification);

        operationLifetimeDef.Lifetime.OnTermination(() => RemoveNotificationInternal(notification));
        // ContinueWith fires whether the task ran to completion, faulted or was cancelled, and it
        // terminates the lifetime on the guarded main-thread scheduler, which triggers the
        // removal.
        operationTask.ContinueWith(t => operationLifetimeDef.Terminate(), myThreading.Tasks.GuardedMainThreadScheduler);
      });
    }

    public void AddOperationNotification(string operationName, Lifetime operationLifetime)
    {
      AddNotificationWithLifetime(Pair.Of(NotificationType.Operation, operationName + "..."), operationLifetime);
    }

    public IDisposable AddOperationNotification(string operationName)
    {
      // The same TransientLifetime the notification is bound to is returned as the caller's
      // IDisposable handle.
      var operationLifetime = new TransientLifetime("AddOperationNotification");
      AddOperationNotification(operationName, operationLifetime);
      return operationLifetime;
    }

    public void AddErrorNotification(string message)
    {
      myThreading.ExecuteOrQueue("NotificationsSink.AddErrorNotification", () =>
      {
        var notification = Pair.Of(NotificationType.Error, message);
        AddNotificationInternal(notification);
      });
    }

    public void AddErrorNotification(string message, Lifetime lifetime)
    {
      AddNotificationWithLifetime(Pair.Of(NotificationType.Error, message), lifetime);
    }

    public void AddWarningNotification(string message)
    {
      myThreading.ExecuteOrQueue("NotificationsSink.AddWarningNotification", () =>
      {
        var notification = Pair.Of(NotificationType.Warning, message);
        AddNotificationInternal(notification);
      });
    }

    public void AddWarningNotification(string message, Lifetime lifetime)
    {
      AddNotificationWithLifetime(Pair.Of(NotificationType.Warning, message), lifetime);
    }

    private void AddNotificationWithLifetime(Pair<NotificationType, string> notification, Lifetime lifetime)
    {
      // The queued add may run after the lifetime has already ended, and ExecuteIfNotTerminated
      // then skips it, so no entry is added that has no matching removal.
      var syncLifetime = new SynchronizedLifetime(lifetime);
      myThreading.ExecuteOrQueue("NotificationsSink.AddNotification.Lifetime", () =>
      {
        syncLifetime.ExecuteIfNotTerminated(() =>
        {
          AddNotificationInternal(notification);
          syncLifetime.Lifetime.OnTermination(() =>
          {
            // The termination callback goes back through myThreading, so the removal takes the
            // same queued path as the add.
            myThreading.ExecuteOrQueue("NotificationsSink.RemoveNotification", () => RemoveNotificationInternal(notification));
          });
        });
      });
    }

    public void ClearErrorsAndWarnings()
    {
      myThreading.ExecuteOrQueue("NotificationsSink.ClearErrorsAndWarnings", () =>
      {
        // ToList takes a snapshot of the keys first, because removing from the dictionary while
        // enumerating its Keys would throw. Counts are ignored, so an error raised three times is
        // removed in a single step.
        var notificationTypesToRemove = myGroupedNotificationsCounters.Keys
          .Where(k => k.First != NotificationType.Operation)
          .ToList();

        foreach (var notificationTypeToRemove in notificationTypesToRemove)
        {
          myGroupedNotificationsCounters.Remove(notificationTypeToRemove);
          myNotifications.Remove(notificationTypeToRemove, myReadonlyToken);
        }
      });
    }

    protected void AddNotificationInternal(Pair<NotificationType, string> notification)
    {
      // Example: two sources add (Operation, "Build...") and the counter reaches 2 while the list
      // holds one entry; the first removal brings it to 1 and the entry stays; the second brings
      // it to 0 and the entry goes.
      if (myGroupedNotificationsCounters.ContainsKey(notification))
      {
        myGroupedNotificationsCounters[notification]++;
      }
      else
      {
        myGroupedNotificationsCounters[notification] = 1;
        myNotifications.Add(notification, myReadonlyToken);
      }
    }

    protected void RemoveNotificationInternal(Pair<NotificationType, string> notification)
    {
      // An absent pair, for example one already dropped by ClearErrorsAndWarnings before its
      // lifetime ended, makes this a no-op, so the counter never goes below zero.
      if (!myGroupedNotificationsCounters.ContainsKey(notification)) return;

      myGroupedNotificationsCounters[notification]--;
      if (myGroupedNotificationsCounters[notification] == 0)
      {
        myGroupedNotificationsCounters.Remove(notification);
        myNotifications.Remove(notification, myReadonlyToken);
      }
    }
  }
}
