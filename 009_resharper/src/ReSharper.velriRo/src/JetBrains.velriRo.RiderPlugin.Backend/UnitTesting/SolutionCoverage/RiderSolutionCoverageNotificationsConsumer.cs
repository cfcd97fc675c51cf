/*
 * Turns solution coverage notifications into Rider UI. Each notification pairs a NotificationType
 * with a text. Operation entries become background progress tasks, and every other type becomes a
 * one-off popup, with Error mapped to an error entry and anything else to a warning.
 */
using System.Collections.Generic;
using JetBrains.DataFlow;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.ProjectModel;
using JetBrains.Rider.Model.Notifications;
using JetBrains.ReSharper.Host.Features.BackgroundTasks;

namespace JetBrains.velriRo.RiderPlugin.Backend.UnitTesting.SolutionCoverage
{
  [SolutionComponent]
  internal class RiderSolutionCoverageNotificationsConsumer
  {
    public RiderSolutionCoverageNotificationsConsumer(Lifetimes.Lifetime lifetime,
      ISolutionCoverageNotificationsSink solutionCoverageNotificationsSink, NotificationsModel rdNotificationsModel,
      RiderBackgroundTaskHost riderBackgroundTaskHost)
    {
      // Each Operation item gets a non-cancelable, indeterminate task registered under that item's
      // own lifetime, so the task stays tied to the item's presence in the collection.
      solutionCoverageNotificationsSink.Notifications.ForEachItem(lifetime, (notificationLifetime, notification) =>
      {
        if (notification.First != NotificationType.Operation)
          return;
        var task = RiderBackgroundTaskBuilder.Create()
          .WithTitle("Coverage analysis")
          .WithHeader("Unit Tests Coverage / " + notification.Second)
          .AsNonCancelable()
          .AsIndeterminate();
        riderBackgroundTaskHost.AddNewTask(notificationLifetime, task);
      });
      
      solutionCoverageNotificationsSink.Notifications.AddRemove.Advise_Add(lifetime, args =>
      {
        var notificationType = args.Value.First;
        if (notificationType == NotificationType.Operation)
          return;
        var notificationText = args.Value.Second;
        // Error sets both the ERROR entry type and the true flag passed to the model; any other
        // non-Operation type yields WARN with the flag false.
        var msgType = notificationType == NotificationType.Error
          ? RdNotificationEntryType.ERROR
          : RdNotificationEntryType.WARN;
        var notificationModel = new NotificationModel(
          "Unit Tests Coverage",
          notificationText,
          notificationType == NotificationType.Error,
          msgType,
          new List<NotificationHyperlink>());
        rdNotificationsModel.Notification(notificationModel);
      });
    }
  }
}
