/*
 * Shell-wide map from workspace id to its presentation. Entries are added together with a lifetime
 * that bounds them, and lookups of an unknown id return null instead of throwing.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.velriRo.Interactive.Core.SnapshotCore.WorkspacePresentation.Interface;
using JetBrains.velriRo.Workspace;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace JetBrains.velriRo.Interactive.Core.SnapshotCore.WorkspacePresentation
{
    [ShellComponent]
    internal class WorkspacePresentationsRegistry : IWorkspacePresentationsRegistry
    {
        [NotNull]
        private readonly IDictionary<WorkspaceId, IWorkspacePresentation> myPresentations;

        public WorkspacePresentationsRegistry()
        {
            myPresentations = new Dictionary<WorkspaceId, IWorkspacePresentation>();
        }

        public void RegisterWorkspacePresentation(Lifetime lifetime, WorkspaceId workspaceId,
            IWorkspacePresentation workspacePresentation)
        {
            // The lifetime-aware Add ties this entry to the given lifetime, so the entry is
            // removed when the presentation's lifetime ends.
            myPresentations.Add(lifetime, workspaceId, workspacePresentation);
        }

        public IWorkspacePresentation TryGetWorkspacePresentation(WorkspaceId workspaceId)
        {
            // GetValueSafe returns null for an unregistered id.
            return myPresentations.GetValueSafe(workspaceId);
        }
    }
}
