/*
 * Creates the protocol workspace for a presentation and keeps its Snapshot property in step with
 * the presentation's snapshot container: a new protocol snapshot is built each time a container
 * appears, and the property is cleared when that container's lifetime ends.
 */
using JetBrains.Collections.Viewable;
using JetBrains.velriRo.Interactive.Core.SnapshotCore.WorkspacePresentation.Interface;
using JetBrains.ProjectModel;
using JetBrains.Lifetimes;
using JetBrains.velriRo.Interactive.Core.SnapshotCore.Presenters.Interface;
using JetBrains.velriRo.Shared.LightContainer;
using JetBrains.DataFlow;
using JetBrains.Rider.Model;

namespace JetBrains.velriRo.RiderPlugin.Backend.Workspaces
{
    [SolutionComponent]
    internal class RiderWorkspaceFactory
    {
        private readonly RiderCoverageSnapshotFactory myRiderCoverageSnapshotFactory;

        public RiderWorkspaceFactory(
            RiderCoverageSnapshotFactory riderCoverageSnapshotFactory)
          => myRiderCoverageSnapshotFactory = riderCoverageSnapshotFactory;

        public RdVelriRoWorkspace CreateRiderWorkspace(Lifetime workspaceLifetime,
            IWorkspacePresentation workspacePresentation)
        {
            var riderWorkspace = new RdVelriRoWorkspace();
            var snapshotPresentationProvider =
              workspacePresentation.GetComponent<ISnapshotPresentationProvider>();

            // WhenNotNull gives each non-null container its own lifetime inside the workspace
            // lifetime; the container itself is unused, and only the presentation is passed on.
            snapshotPresentationProvider.SnapshotPresentationContainer.WhenNotNull(workspaceLifetime,
              (snapshotLifetime, container) =>
              {
                  riderWorkspace.Snapshot.Value =
                    myRiderCoverageSnapshotFactory.CreateRiderSnapshot(snapshotLifetime,
                      workspacePresentation);
                  // Clearing on termination keeps the client from holding a snapshot whose
                  // bindings have already ended.
                  snapshotLifetime.OnTermination(() => riderWorkspace.Snapshot.Value = null);
              });

            return riderWorkspace;
        }
    }
}
