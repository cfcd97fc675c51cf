/*
 * Opens, switches and closes profiler snapshots for the IDE. Opening a new path builds a snapshot
 * component container under its own sub-lifetime. Once the container exists, the snapshot is
 * published to the host model's opened list, recorded in a parallel local list, and made the
 * active path. Terminating that sub-lifetime removes both entries, so both closing by path and a
 * failed build simply end it. Active-path changes from the host update the component tracker, and
 * close requests from the host go through the same path lookup.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Components;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.Notifications;
using JetBrains.Collections.Viewable;
using JetBrains.DataFlow;
using JetBrains.DotTrace.DalInterface.Timeline;
using JetBrains.DotTrace.DataStructures.Other;
using JetBrains.DotTrace.Features.Remoting.Interfaces;
using JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions;
using JetBrains.DotTrace.Ide.Core.Common.ShellComponents;
using JetBrains.Lifetimes;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Host.Platform.Icons;
using JetBrains.Rider.Model;
using JetBrains.Rider.Model.Notifications;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.Util;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Common.Util;
using JetBrains.Common.Util.Shell.Viewers.InstanceManager;
using JetBrains.Util.Interop;

namespace JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local.Snapshot
{
  [SolutionComponent]
  public class RiderDotTraceSnapshotManager : IdeSnapshotActivator
  {
    private static readonly ILogger ourLogger = JetBrains.Util.Logging.Logger.GetLogger<RiderDotTraceSnapshotManager>();

    /// <summary>
    /// Appended to the error text of the notification shown when a snapshot container fails to
    /// build.
    /// </summary>
    private const string DownloadLink = "\n<a href=\"https://downloads.example/ide/download/\">Download the latest Rider version</a>";

    private readonly Lifetime myLifetime;

    [NotNull] private readonly ISnapshotComponentContainerBuilder myComponentContainerBuilder;

    [NotNull] private readonly IComponentContainer myParentComponentContainer;

    private readonly NotificationsModel myNotificationsModel;

    /// <summary>
    /// Currently opened snapshots
    /// </summary>
    private readonly List<OpenedContainer> myOpenedContainers = new List<OpenedContainer>();

    private readonly DotTraceHost myHost; //Reference to model for convenient. rdProtocol instance of model

    public RiderDotTraceSnapshotManager(Lifetime lifetime,
      [NotNull] RemoteInstancesManager remoteInstancesManager,
      [NotNull] ISnapshotStatistics snapshotStatistics,
      [NotNull] ISnapshotComponentContainerBuilder componentContainerBuilder,
      [NotNull] IComponentContainer parentComponentContainer, 
      RiderDotTraceHost host, NotificationsModel notificationsModel, IdeSnapshotComponentTracker snapshotComponentTracker) :
      base(remoteInstancesManager, snapshotStatistics, componentContainerBuilder)
    {
      myLifetime = lifetime;
      myComponentContainerBuilder = componentContainerBuilder;
      myParentComponentContainer = parentComponentContainer;
      myNotificationsModel = notificationsModel;

      myHost = host.RdHost;
      // A null path clears the tracked container; a path with no opened snapshot is logged and
      // ignored, leaving the tracker as it was.
      myHost.OpenedSnapshotPath.Advise(lifetime, path =>
      {
        if (path == null)
        {
          snapshotComponentTracker.SetNull();
          return;
        }

        var index = GetIndex(FileSystemPath.Parse(path));
        if (index < 0)
        {
          ourLogger.Error($"OpenedSnapshotPath.Advise: No opened snapshot with path {path}");

          return;
        }

        var openedContainer = myOpenedContainers[index];
        snapshotComponentTracker.SetContainer(openedContainer.Container);
      });
      myHost.CloseSnapshotByPathRequest.Advise(lifetime, p => CloseSnapshot(FileSystemPath.Parse(p)));
      // Clears the tracker when the solution-level lifetime ends.
      lifetime.OnTermination(snapshotComponentTracker.SetNull);
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
    private class OpenedContainer
    {
      public readonly LifetimeDefinition LifetimeDef;
      public readonly IDataProvider<ContainerBuildResult> Container;
      public readonly string PresentableName;
      public readonly int SameNameTabIndex;

      public OpenedContainer(LifetimeDefinition snapshotLifetimeDef, IDataProvider<ContainerBuildResult> container, string presentableName, int sameNameTabIndex)
      {
        LifetimeDef = snapshotLifetimeDef;
        Container = container;
        PresentableName = presentableName;
        SameNameTabIndex = sameNameTabIndex;
      }
    }

    protected override string GetPresentableName(IArtefact artefact)
    {
      return artefact.GetApplicationName();
    }

    protected override string GetPresentableName(JetBrains.Util.FileSystemPath path)
    {
      return path.Name;
    }

    protected override void Activate(SnapshotOpeningScenario scenario, FileSystemPath path, string presentableName)
    {
      var index = GetIndex(path);
      // An already opened snapshot is only made active again rather than built a second time.
      if (index > -1) myHost.OpenedSnapshotPath.Value = path.FullPath;
      else base.Activate(scenario, path, presentableName);
    }

    protected override string GetOpenReason(SnapshotOpeningScenario scenario)
    {
      // Each known scenario maps to its own short reason code; any other scenario falls back to
      // the default code.
      switch (scenario)
      {
        case SnapshotOpeningScenario.SingleClick:
          return "rctr";
        case SnapshotOpeningScenario.DoubleClick:
          return "rd";
        case SnapshotOpeningScenario.RestoreSnapshotsList:
          return "rsl";
        default:
          return "r";
      }
    }

    protected override void BuildAndActivateSnapshotContainer(FileSystemPath path, string presentableName, SnapshotOpeningScenario scenario)
    {
      // Tabs are numbered per presentable name, one above the highest number among open tabs with
      // that name. For example, with App tabs 1 and 2 open the next gets 3, and if only tab 2
      // remains the next is still 3.
      var sameNameTabIndex = myOpenedContainers.Where(oc => oc.PresentableName == presentableName).MaxSafe(oc => oc.SameNameTabIndex) + 1;

      var snapshotLifetimeDef = myLifetime.CreateSubLifetimeDefinition("Snapshot " + path);
      var snapshotLifetime = snapshotLifetimeDef.Lifetime;
      var snapshotContainerBuiltDataProvider = myComponentContainerBuilder.BuildSnapshotComponentContainer(snapshotLifetime, path, presentableName, scenario, myParentComponentContainer);

      var openedContainer = new OpenedContainer(snapshotLifetimeDef, snapshotContainerBuiltDataProvider, presentableName, sameNameTabIndex);

      var openedSnapshot = new OpenedSnapshot(path.FullPath);
      // Tab 1 keeps the bare name; later tabs read like App #3.
      openedSnapshot.TabName.Value = sameNameTabIndex == 1 ? presentableName : $"{presentableName} #{sameNameTabIndex}";

      // Exposes the container's snapshot builder data to the host view, or null while there is no
      // container.
      snapshotContainerBuiltDataProvider
        .TransformWithLifetimeSafe((lt, c) =>
        {
          return (c.GetContainerSafe()
            ?.TryGetComponent<IBeSnapshotBuilder>())?.Data;
        })
        .BindToRd(snapshotLifetime, openedSnapshot.View);

      // The subscription may deliver results more than once; this flag keeps the snapshot from
      // being added to the lists twice.
      var snapshotOpened = false;

      snapshotContainerBuiltDataProvider.Subscribe(snapshotLifetime, c =>
      {
        if (c.HasContainer)
        {
          var snapshotContainer = c.GetContainerSafe();
          // Lets the container adjust the tab title, and later adjustments write straight into the
          // opened snapshot.
          snapshotContainer?.TryGetComponent<ISnapshotTabName>()?.AlterTitle(openedSnapshot.TabName.Value, s => openedSnapshot.TabName.Value = s);
        }

        if (c.HasContainer)
        {
          if (snapshotOpened) return;
          snapshotOpened = true;
          // Both lists are filled together under the snapshot lifetime and lose entries together,
          // so an index found in the host list is valid for the local one.
          myHost.OpenedSnapshots.Add(snapshotLifetime, openedSnapshot);
          myOpenedContainers.Add(snapshotLifetime, openedContainer);
          myHost.OpenedSnapshotPath.Value = path.FullPath;
        }
        else
        {
          if (c.HasError())
          {
            var notification = new NotificationModel("dotTrace Profiler", c.GetErrorText(DownloadLink), true, RdNotificationEntryType.ERROR, new List<NotificationHyperlink>());
            myNotificationsModel.Notification(notification);
          }

          // With no container, the lifetime ends after any error notification, ending whatever was
          // built under it.
          snapshotLifetimeDef.Terminate();
        }
      });
    }

    /// <summary>
    /// Closes the snapshot if it is open and reports whether it was; unlike CloseSnapshot, an
    /// unknown path is not logged as an error.
    /// </summary>
    public bool TryCloseSnapshot(FileSystemPath path)
    {
      var index = GetIndex(path);
      if (index == -1) return false;
      CloseSnapshot(index);
      return true;
    }

    public void CloseSnapshot(FileSystemPath path)
    {
      var index = GetIndex(path);

      if (index == -1)
      {
        ourLogger.Error($"CloseSnapshot: No opened snapshot with path {path}");
        return;
      }

      CloseSnapshot(index);
    }

    private void CloseSnapshot(int index)
    {
      var openedContainer = myOpenedContainers[index];
      // Ending the lifetime is the whole close: the lists drop their entries and the container
      // built under it ends too.
      openedContainer.LifetimeDef.Terminate();
    }

    private int GetIndex(FileSystemPath path)
    {
      // Compares full path strings exactly, giving -1 when nothing matches.
      return myHost.OpenedSnapshots.IndexWhere(os => os.Path == path.FullPath);
    }
  }
}
