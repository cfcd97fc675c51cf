/*
 * Base class for opening a snapshot in the IDE. Both public Activate overloads feed into the
 * protected Activate. That method first tries to activate an existing remote instance for the
 * path. It then checks that the container builder supports the file's signature and records an
 * open reason in statistics. Finally it asks the subclass to build and activate the snapshot
 * container. Subclasses supply the open-reason text and the container building, and they may
 * override the presentable name and how the unsupported-format error is shown.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Common.Util.Shell.ViewerHelpers;
using JetBrains.Common.Util.Shell.Viewers.InstanceManager;
using JetBrains.DotTrace.DataStructures.Other;
using JetBrains.DotTrace.DataStructures.resources;
using JetBrains.DotTrace.DalInterface.Timeline;
using JetBrains.DotTrace.Features.Remoting.Interfaces;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Util;

namespace JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions
{
  public abstract class IdeSnapshotActivator : ISnapshotActivator
  {
    private readonly ISnapshotComponentContainerBuilder myComponentContainerBuilder;
    private readonly RemoteInstancesManager myRemoteInstancesManager;
    private readonly ISnapshotStatistics mySnapshotStatistics;

    /// <summary>
    /// Each dependency is required; passing null throws ArgumentNullException naming that
    /// parameter.
    /// </summary>
    protected IdeSnapshotActivator([NotNull] RemoteInstancesManager remoteInstancesManager,
      [NotNull] ISnapshotStatistics snapshotStatistics,
      [NotNull] ISnapshotComponentContainerBuilder componentContainerBuilder)
    {
      myRemoteInstancesManager = remoteInstancesManager ?? throw new ArgumentNullException("remoteInstancesManager");
      mySnapshotStatistics = snapshotStatistics ?? throw new ArgumentNullException("snapshotStatistics");
      myComponentContainerBuilder = componentContainerBuilder ?? throw new ArgumentNullException("componentContainerBuilder");
    }

    protected abstract string GetOpenReason(SnapshotOpeningScenario scenario);

    protected abstract void BuildAndActivateSnapshotContainer(FileSystemPath path, string presentableName, SnapshotOpeningScenario scenario);

    /// <summary>
    /// Uses the snapshot's Name value as the presentable name rather than GetPresentableName.
    /// </summary>
    public void Activate(IRecentSnapshot artefact, SnapshotOpeningScenario scenario)
    {
      Activate(scenario, artefact.IndexFilePath, artefact.Name.Value);
    }

    protected virtual string GetPresentableName(IArtefact artefact)
    {
      return artefact.ProcessName;
    }

    public void Activate(FileSystemPath path, SnapshotOpeningScenario scenario)
    {
      Activate(scenario, path, GetPresentableName(path));
    }

    /// <summary>
    /// The default returns null, so opening by path passes no presentable name unless a subclass
    /// overrides this.
    /// </summary>
    protected virtual string GetPresentableName(FileSystemPath path)
    {
      return null;
    }

    protected virtual void Activate(SnapshotOpeningScenario scenario, FileSystemPath path, string presentableName)
    {
      // When an existing instance is activated for this path, nothing else happens: there is no
      // format check, no statistics entry and no new container.
      if (RemoteInstancesManagerEx.TryActivateExisting(myRemoteInstancesManager, path, null))
        return;
      if (!SnapshotIsSupported(path))
      {
        ShowErrorSnapshotIsNotSupported();
        return;
      }

      // Statistics are recorded only for supported snapshots, and before the container is built.
      ReportStatistics(path, scenario);

      BuildAndActivateSnapshotContainer(path, presentableName, scenario);
    }

    private void ReportStatistics(FileSystemPath path, SnapshotOpeningScenario scenario)
    {
      mySnapshotStatistics.RegisterOpenSnapshotReason(path, GetOpenReason(scenario));
    }

    private bool SnapshotIsSupported(FileSystemPath path)
    {
      return myComponentContainerBuilder.IsSnapshotSignatureSupported(path);
    }

    /// <summary>
    /// Shows the unsupported-format error with an empty caption; subclasses can replace how it is
    /// presented.
    /// </summary>
    protected virtual void ShowErrorSnapshotIsNotSupported()
    {
      MessageBox.ShowError(UIResources.FailedToOpenSnapshot_UnsupportedFormat, "");
    }
  }
}
