/*
 * Adds a "Coverage Tree" entry to the navigate-from-here menu that selects, in the active
 * workspace's coverage tree, the node matching the code at the editor caret. The entry is offered
 * only when the active workspace has a snapshot container and the caret position maps to source
 * code info. Invoking it repeats those lookups, gets the node selector from the workspace
 * presentation, asks the snapshot's mapper for a node id asynchronously, and selects that node. A
 * failed lookup either hides the entry or ends without a selection, and faults in the async work
 * are logged.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.DataFlow;
using JetBrains.Diagnostics;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.DataContext;
using JetBrains.velriRo.ClientCore.Workspaces.Model.Interface;
using JetBrains.velriRo.Ide.Core.SourceCodeMapping.Model.Interface;
using JetBrains.velriRo.Ide.Core.Workspaces.Model.Interface;
using JetBrains.velriRo.Interactive.Core.CoverageTree.Presenters.Interface;
using JetBrains.velriRo.Interactive.Core.SnapshotCore.WorkspacePresentation.Interface;
using JetBrains.velriRo.Shared.LightContainer;
using JetBrains.velriRo.Shared.Tasks;
using JetBrains.velriRo.Workspace;
using JetBrains.velriRo.Workspace.Contract.SourceCodeMapping;
using JetBrains.ReSharper.Feature.Services.ActionsMenu;
using JetBrains.ReSharper.Feature.Services.Menu;
using JetBrains.ReSharper.Feature.Services.Navigation.ContextNavigation;
using JetBrains.UI.Icons;
using JetBrains.Util.Logging;

namespace JetBrains.velriRo.Ide.Core.Navigation.Actions
{
  /// <summary>
  /// Declares no members of its own; it is tied to the provider below through the base class's type
  /// argument and is inserted last in the navigate-open-in group.
  /// </summary>
  [Action("CoverageTree.Locate", "Coverage Tree", Id = 7798)]
  internal class OpenInCoverageTreeAction :
    ContextNavigationActionBase<LocateInCoverageTreeProvider>,
    INeedMainThreadToUpdateAction,
    IInsertLast<ContextNavigateOpenInGroup>
  {
  }

  [ContextNavigationProvider]
  public class LocateInCoverageTreeProvider : INavigateFromHereProvider
  {
    /// <summary>
    /// Yields at most one entry, and its lambda captures the data context, so that context is read
    /// again when the entry runs.
    /// </summary>
    public IEnumerable<ContextNavigation> CreateWorkflow(IDataContext dataContext)
    {
      if (CanLocateInCoverageTree(dataContext))
      {
        yield return new ContextNavigation("Coverage Tree", null, NavigationActionGroup.Other,
          () => LocateInCoverageTree(dataContext).LogOnFaulted(Logger.GetLogger(GetType()), false), null, null);
      }
    }

    private static bool CanLocateInCoverageTree(IDataContext context)
    {
      var snapshotContainer = TryGetSnapshotContainer(context);
      return TryGetSourceCodeInfo(context, snapshotContainer) != null;
    }

    /// <summary>
    /// Source info is resolved again instead of being reused from the availability check. If the
    /// workspace or the caret mapping is gone by the time the entry is invoked, the method returns
    /// without selecting anything.
    /// </summary>
    private static async Task LocateInCoverageTree(IDataContext context)
    {
      var snapshotContainer = TryGetSnapshotContainer(context);
      var sourceCodeInfo = TryGetSourceCodeInfo(context, snapshotContainer);
      if (sourceCodeInfo == null)
        return;

      var coverageNodesSelector = GetWorkspacePresentation(context)?.TryGetComponent<ICoverageNodesSelector>();
      if (coverageNodesSelector == null)
        return;

      // snapshotContainer cannot be null here, because TryGetSourceCodeInfo returns null whenever
      // the container is null.
      var coverageNodeMapper = snapshotContainer.GetComponent<ISourceCodeToCoverageTreeMapper>();
      var coverageNodeId = await coverageNodeMapper.TryFindCoverageNode(sourceCodeInfo);
      // A null id means no coverage node matched the caret location, and the current selection is
      // left unchanged.
      if (coverageNodeId != null)
        coverageNodesSelector.SelectCoverageNode(coverageNodeId);
    }

    /// <summary>
    /// Returns null when there is no active workspace or when its snapshot container value is null.
    /// </summary>
    private static ILightContainer TryGetSnapshotContainer(IDataContext context)
    {
      var activeWorkspaceTracker = context.GetComponent<IActiveWorkspaceTracker>();
      var velriRoWorkspace = activeWorkspaceTracker.ActiveWorkspace.Value;
      return velriRoWorkspace?.SnapshotContainer.Value;
    }

    /// <summary>
    /// The container is only checked for null and is not otherwise used. Source info is produced
    /// only when a snapshot is loaded and an editor context with a caret is available.
    /// </summary>
    private static SourceCodeInfo TryGetSourceCodeInfo(IDataContext context, ILightContainer snapshotContainer)
    {
      if (snapshotContainer == null)
        return null;

      var documentEditorContext = context.GetData<DocumentEditorContext>(DocumentModelDataConstants.EDITOR_CONTEXT);
      if (documentEditorContext == null)
        return null;

      var documentSourceCodeInfoBuilder = context.GetComponent<IDocumentSourceCodeInfoBuilder>();
      return documentSourceCodeInfoBuilder.TryGetSourceCodeInfoByDocumentOffset(documentEditorContext.CaretOffset);
    }

    private static IWorkspacePresentation GetWorkspacePresentation(IDataContext context)
    {
      var activeWorkspaceTracker = context.GetComponent<IActiveWorkspaceTracker>();
      var workspaceId = activeWorkspaceTracker.ActiveWorkspace.Value?.GetComponent<WorkspaceId>();
      if (workspaceId == null)
        return null;

      var workspacePresentationsRegistry = context.GetComponent<IWorkspacePresentationsRegistry>();
      return workspacePresentationsRegistry.TryGetWorkspacePresentation(workspaceId);
    }
  }
}
