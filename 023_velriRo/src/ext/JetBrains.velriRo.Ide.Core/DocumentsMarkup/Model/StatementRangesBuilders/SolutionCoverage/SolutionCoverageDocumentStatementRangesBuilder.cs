/*
 * Specialises the statement-ranges builder for solution-coverage workspaces and leaves every other
 * workspace to the base behaviour. In coverage workspaces, plain document edits trigger a rebuild
 * only while the change tracker is not tracking. A rebuild also fires when rebuilt assemblies are
 * synchronized without a snapshot update and the document's project is affected. Checksum lookups
 * fall back to the tracker's stored history, and unknown checksums prefer the last saved state.
 * The resulting collection is a coverage-specific one that replays tracked edits onto the ranges.
 */
using JetBrains.Application.changes;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.Common.Ide.Core.DocumentsMarkup;
using JetBrains.DataFlow;
using JetBrains.velriRo.ClientCore.Workspaces.Model.Interface;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.velriRo.Workspace.Contract.DocumentsMarkup;
using JetBrains.DocumentManagers;
using JetBrains.DocumentModel;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Util;
using JetBrains.Util.Logging;
using System;
using System.Collections.Generic;

namespace JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders.SolutionCoverage
{
  /// <summary>
  /// Each override branches on IsSolutionCoverageWorkspace of the context it is given.
  /// </summary>
  [SolutionComponent]
  internal class SolutionCoverageDocumentStatementRangesBuilder : DocumentStatementRangesBuilder
  {
    private readonly ISolutionCoverageDocumentChangesTracker myDocumentChangesTracker;
    private readonly DocumentManager myDocumentManager;
    private readonly ISolutionCoverageSnapshotAssembliesSynchronizer mySnapshotAssembliesSynchronizer;
    private readonly IShellLocks myShellLocks;

    public SolutionCoverageDocumentStatementRangesBuilder(ILogger logger, ISolutionCoverageDocumentChangesTracker documentChangesTracker, IDocumentChecksumsCache documentChecksumsCache, ChangeManager changeManager, DocumentManager documentManager, IDocumentContextProvider documentContextProvider, ISolutionCoverageSnapshotAssembliesSynchronizer snapshotAssembliesSynchronizer, IShellLocks shellLocks)
      : base(logger, changeManager, documentManager, documentContextProvider, documentChecksumsCache, shellLocks)
    {
      this.myDocumentChangesTracker = documentChangesTracker;
      this.myDocumentManager = documentManager;
      this.mySnapshotAssembliesSynchronizer = snapshotAssembliesSynchronizer;
      this.myShellLocks = shellLocks;
    }

    protected override void AttachRebuildEventToDocumentChanges(Lifetime lifetime, JetBrains.DocumentModel.IDocument document, IWorkspaceContext workspaceContext, Action rebuildEventHandler)
    {
      if (!workspaceContext.IsSolutionCoverageWorkspace())
      {
        base.AttachRebuildEventToDocumentChanges(lifetime, document, workspaceContext, rebuildEventHandler);
      }
      else
      {
        // WhenFalse attaches the base handler for each period in which the tracker is off and
        // detaches it when tracking starts; while tracking, edits reach the collection through the
        // tracker's DocumentChanged signal instead.
        this.myDocumentChangesTracker.IsTracking.WhenFalse(lifetime, (Action<Lifetime>) (notTrackingLifetime => base.AttachRebuildEventToDocumentChanges(notTrackingLifetime, document, workspaceContext, rebuildEventHandler)));
      }
    }

    protected override void AttachRebuildEventToCustomSignals(Lifetime lifetime, JetBrains.DocumentModel.IDocument document, IWorkspaceContext workspaceContext, Action rebuildEventHandler)
    {
      base.AttachRebuildEventToCustomSignals(lifetime, document, workspaceContext, rebuildEventHandler);
      if (!workspaceContext.IsSolutionCoverageWorkspace())
        return;
      // Events with SnapshotUpdated set are ignored. A null Projects list rebuilds every document;
      // otherwise only documents whose project is listed are rebuilt.
      this.mySnapshotAssembliesSynchronizer.RebuiltAssembliesSynchronized.Advise(lifetime, (Action<AssembliesSynchronizedEventArgs>) (args =>
      {
        if (args.SnapshotUpdated)
          return;
        if (args.Projects != null)
        {
          // The read lock guards the project-model lookup; the handler is invoked after the lock
          // is released.
          using (this.myShellLocks.UsingReadLock())
          {
            IProject project = this.myDocumentManager.TryGetProjectFile(document)?.GetProject();
            if (project == null || !args.Projects.Contains(project))
              return;
          }
        }
        rebuildEventHandler();
      }));
    }

    protected override bool TryGetDocumentInfoByChecksum(JetBrains.DocumentModel.IDocument document, DocumentChecksum checksum, IWorkspaceContext workspaceContext, out int? modificationStamp, out DocumentLineInfo[] linesInfo)
    {
      // The base lookup wins, and the tracker's history is consulted only for coverage workspaces.
      if (base.TryGetDocumentInfoByChecksum(document, checksum, workspaceContext, out modificationStamp, out linesInfo))
        return true;
      return workspaceContext.IsSolutionCoverageWorkspace() && this.myDocumentChangesTracker.TryGetDocumentInfoByChecksum(document, checksum, out modificationStamp, out linesInfo);
    }

    protected override void GetDocumentInfoForUnknownChecksum(JetBrains.DocumentModel.IDocument document, IWorkspaceContext workspaceContext, out int modificationStamp, out DocumentLineInfo[] linesInfo)
    {
      if (!workspaceContext.IsSolutionCoverageWorkspace())
      {
        base.GetDocumentInfoForUnknownChecksum(document, workspaceContext, out modificationStamp, out linesInfo);
      }
      else
      {
        int? modificationStamp1;
        // The tracker's last saved state is asserted to carry a stamp; without a saved state, the
        // base computes the info.
        if (this.myDocumentChangesTracker.TryGetLastSavedState(document, out modificationStamp1, out linesInfo))
          modificationStamp = JetBrains.Diagnostics.Assertion.NotNull<int>(modificationStamp1);
        else
          base.GetDocumentInfoForUnknownChecksum(document, workspaceContext, out modificationStamp, out linesInfo);
      }
    }

    protected override DocumentStatementRangesCollection CreateDocumentStatementRangesCollection(JetBrains.DocumentModel.IDocument document, IWorkspaceContext workspaceContext, int documentModificationStamp, IList<StatementTextRange> sortedStatementRangesList, bool exactRanges)
    {
      // Coverage collections receive the tracker and shell locks so they can replay edits made
      // after documentModificationStamp.
      return !workspaceContext.IsSolutionCoverageWorkspace() ? base.CreateDocumentStatementRangesCollection(document, workspaceContext, documentModificationStamp, sortedStatementRangesList, exactRanges) : (DocumentStatementRangesCollection) new SolutionCoverageDocumentStatementRangesCollection(documentModificationStamp, (IEnumerable<StatementTextRange>) sortedStatementRangesList, exactRanges, document, this.myDocumentChangesTracker, this.myShellLocks);
    }
  }
}
