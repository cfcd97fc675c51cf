/*
 * Mirrors the workspace registry into the solution's protocol model: for each workspace it builds
 * a presentation and a protocol workspace, then publishes that under the workspace id's string
 * form.
 */
using JetBrains.DataFlow;
using JetBrains.velriRo.RiderPlugin.Backend.RdModel;
using JetBrains.velriRo.ClientCore.Workspaces.Model.Interface;
using JetBrains.velriRo.Interactive.Core.SnapshotCore.WorkspacePresentation.Interface;
using JetBrains.velriRo.Workspace;
using JetBrains.Rider.Model;
using JetBrains.ReSharper.Host.Features;
using JetBrains.Util;
using JetBrains.Util.Collections;
using JetBrains.ProjectModel;
using JetBrains.Lifetimes;

namespace JetBrains.velriRo.RiderPlugin.Backend.Workspaces
{
  [SolutionComponent]
  internal class RiderWorkspacesRegistrar
  {
    public RiderWorkspacesRegistrar(Lifetime lifetime,
      IWorkspacesRegistry workspacesRegistry,
      RiderWorkspaceFactory riderWorkspaceFactory,
      SolutionModel solutionModel,
      IWorkspacePresentationFactory workspacePresentationFactory)
    {
      // The solution is looked up once, in the constructor, and every later workspace is added to
      // this same solution's model.
      var solution = solutionModel.GetCurrentSolution();
      // View runs the handler for each workspace already present and each one added later, passing
      // a lifetime that ends with that workspace; the presentation, the protocol workspace and its
      // map entry all share that lifetime, so they go away with it.
      workspacesRegistry.Workspaces.View(lifetime,
        (workspaceLifetime, workspace) =>
        {
          var workspacePresentation =
            workspacePresentationFactory.CreatePresentation(workspaceLifetime, workspace,
              EmptyArray<object>.Instance);
          var riderWorkspace =
            riderWorkspaceFactory.CreateRiderWorkspace(workspaceLifetime, workspacePresentation);
          var workspaceId = workspace.GetComponent<WorkspaceId>();
          solution.GetVelriRoModel().Workspaces.Add(
            workspaceLifetime,
            workspaceId.ToString(),
            riderWorkspace);
        });
    }
  }
}
