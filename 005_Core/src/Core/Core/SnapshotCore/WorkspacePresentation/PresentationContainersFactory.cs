/*
 * Registers a shell-level factory whose behaviour comes entirely from its base class,
 * parameterized by the workspace presentation and snapshot presentation component attributes and
 * given the shell's part catalog.
 */
using JetBrains.Application;
using JetBrains.Application.Environment;
using JetBrains.velriRo.Interactive.Core.SnapshotCore.WorkspacePresentation.Interface;
using JetBrains.velriRo.Workspace.ContainersFactory;

namespace JetBrains.velriRo.Interactive.Core.SnapshotCore.WorkspacePresentation
{
  [ShellComponent]
  internal class PresentationContainersFactory : ShellBasedWorkspaceContainersFactoryBase<WorkspacePresentationComponentAttribute, SnapshotPresentationComponentAttribute>, IPresentationContainersFactory
  {
    public PresentationContainersFactory(ShellPartCatalogSet partsCatalogSet)
      : base(partsCatalogSet)
    {
    }
  }
}
