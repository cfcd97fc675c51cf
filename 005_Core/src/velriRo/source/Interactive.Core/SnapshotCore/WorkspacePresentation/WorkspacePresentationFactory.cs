/*
 * Shell-level factory that builds a WorkspacePresentation for a workspace and registers it in the
 * presentations registry under the workspace's id. The registration uses the same lifetime as the
 * presentation, so the presentation can be found by id only while it is alive.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.velriRo.Interactive.Core.SnapshotCore.WorkspacePresentation.Interface;
using JetBrains.velriRo.ClientCore.Workspaces.Model.Interface;
using JetBrains.velriRo.Workspace;
using JetBrains.Lifetimes;

namespace JetBrains.velriRo.Interactive.Core.SnapshotCore.WorkspacePresentation
{
    [ShellComponent]
    internal class WorkspacePresentationFactory : IWorkspacePresentationFactory
    {
        [NotNull]
        private readonly IPresentationContainersFactory myContainersFactory;

        [NotNull]
        private readonly IWorkspacePresentationsRegistry myPresentationsRegistry;

        public WorkspacePresentationFactory([NotNull] IPresentationContainersFactory containersFactory,
            [NotNull] IWorkspacePresentationsRegistry presentationsRegistry)
        {
            myContainersFactory = containersFactory ?? throw new ArgumentNullException(nameof(containersFactory));
            myPresentationsRegistry = presentationsRegistry ?? throw new ArgumentNullException(nameof(presentationsRegistry));
        }

        public IWorkspacePresentation CreatePresentation(Lifetime lifetime, IWorkspace workspace,
            IEnumerable<object> contextComponents)
        {
            // The presentation subscribes to snapshot changes in its constructor, so it is already
            // live before it is registered.
            var workspacePresentation = new WorkspacePresentation(
                lifetime, workspace, myContainersFactory, contextComponents);

            // The id is resolved from the workspace's own components, and resolving it fails if
            // the workspace does not provide one.
            myPresentationsRegistry.RegisterWorkspacePresentation(
                lifetime, workspace.GetComponent<WorkspaceId>(), workspacePresentation);

            return workspacePresentation;
        }
    }
}
