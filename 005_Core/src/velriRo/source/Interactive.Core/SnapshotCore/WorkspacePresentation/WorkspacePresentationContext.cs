/*
 * Typed value store, exposed as IWorkspacePresentationContext, that collects the context
 * components given when a workspace presentation is created.
 */
using JetBrains.velriRo.Interactive.Core.SnapshotCore.WorkspacePresentation.Interface;
using JetBrains.velriRo.Shared.TypedContext;

namespace JetBrains.velriRo.Interactive.Core.SnapshotCore.WorkspacePresentation
{
    public class WorkspacePresentationContext : TypedContext, IWorkspacePresentationContext
    {
    }
}
