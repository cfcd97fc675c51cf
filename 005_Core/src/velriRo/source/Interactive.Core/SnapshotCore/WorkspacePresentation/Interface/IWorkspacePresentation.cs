using System.Collections.Generic;
using JetBrains.DataFlow;
using JetBrains.velriRo.Shared.LightContainer;
using JetBrains.velriRo.Shared.TypedContext;
using JetBrains.velriRo.Workspace;
using JetBrains.Lifetimes;

namespace JetBrains.velriRo.Interactive.Core.SnapshotCore.WorkspacePresentation.Interface
{
  /// <summary>The presentation of a workspace: its components, those of the snapshot open in it first.</summary>
  public interface IWorkspacePresentation
  {
    T GetComponent<T>() where T : class;
    T TryGetComponent<T>() where T : class;
  }

  public interface IWorkspacePresentationFactory
  {
    IWorkspacePresentation CreatePresentation(Lifetime lifetime, IWorkspace workspace, IEnumerable<object> contextComponents);
  }

  public interface IWorkspacePresentationsRegistry
  {
    void RegisterWorkspacePresentation(Lifetime lifetime, WorkspaceId workspaceId, IWorkspacePresentation workspacePresentation);
    IWorkspacePresentation TryGetWorkspacePresentation(WorkspaceId workspaceId);
  }

  /// <summary>The objects a workspace presentation was made with, which its components may ask for.</summary>
  public interface IWorkspacePresentationContext : ITypedContext
  {
  }

  public interface IPresentationContainersFactory
  {
    ILightContainer CreateWorkspaceContainer(Lifetime lifetime, ILightContainer parentContainer, params object[] contextComponents);
    ILightContainer CreateSnapshotContainer(Lifetime lifetime, ILightContainer parentContainer, params object[] contextComponents);
  }
}

namespace JetBrains.velriRo.Interactive.Core.SnapshotCore.Presenters.Interface
{
  /// <summary>The presentation container of the snapshot open in the workspace, null while none is.</summary>
  public interface ISnapshotPresentationProvider
  {
    IProperty<ILightContainer> SnapshotPresentationContainer { get; }
  }
}
