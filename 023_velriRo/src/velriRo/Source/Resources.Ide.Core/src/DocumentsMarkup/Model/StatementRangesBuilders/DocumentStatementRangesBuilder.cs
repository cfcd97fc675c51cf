// ReSharper disable once CheckNamespace

namespace JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Threading;
  using System.Threading.Tasks;
  using JetBrains.Annotations;
  using JetBrains.Application.BuildScript.Application.Zones;
  using JetBrains.Application.changes;
  using JetBrains.Application.DataContext;
  using JetBrains.Application.Threading;
  using JetBrains.Application.Threading.Tasks;
  using JetBrains.Common.Ide.Core.DocumentsMarkup;
  using JetBrains.DataFlow;
  using JetBrains.Diagnostics;
  using JetBrains.DocumentManagers;
  using JetBrains.DocumentManagers.impl;
  using JetBrains.DocumentModel;
  using JetBrains.velriRo.Shared.LightContainer;
  using JetBrains.velriRo.Shared.Tasks;
  using JetBrains.velriRo.ClientCore.Workspaces.Model.Interface;
  using JetBrains.velriRo.Workspace.Contract.DocumentsMarkup;
  using JetBrains.Lifetimes;
  using JetBrains.ProjectModel;
  using JetBrains.ReSharper.Psi;
  using JetBrains.ReSharper.Resources.Shell;
  using JetBrains.Util;
  using JetBrains.Util.Collections;
  using JetBrains.Util.DataStructures;
  using JetBrains.Util.dataStructures;
  using JetBrains.Threading;

  /// <summary>
  /// Builds a tree of statement text ranges for a document from the PDB statement ranges in a
  /// coverage snapshot, sorted by start offset at every level, and keeps the returned collection
  /// current. PDB range changes, document context changes and edits to the document re-run the
  /// build and Reset that same collection instance in place. Subclasses can add rebuild triggers,
  /// change how checksums are checked and choose the collection type.
  /// </summary>
  [SolutionComponent]
  internal class DocumentStatementRangesBuilder : IDocumentStatementRangesBuilder
  {
    /// <summary>
    /// Result of one build pass: the modification stamp the ranges were computed against, the
    /// top-level ranges sorted by start offset, and whether they are treated as exact.
    /// </summary>
    private class BuildStatementRangesResult
    {
      public int DocumentModificationStamp { get; }
      [NotNull]
      public IList<StatementTextRange> SortedStatementRangesList { get; }
      /// <summary>
      /// False only in the last fallback, where every PDB entry had a usable checksum and none
      /// matched the current text, so the first entry was mapped anyway.
      /// </summary>
      public bool ExactRanges { get; }
      
      public BuildStatementRangesResult(int documentModificationStamp, [NotNull] IList<StatementTextRange> sortedStatementRangesList, bool exactRanges)
      {
        this.DocumentModificationStamp = documentModificationStamp;
        this.SortedStatementRangesList = sortedStatementRangesList;
        this.ExactRanges = exactRanges;
      }
    }

    [NotNull] private readonly ILogger myLogger;
    [NotNull] private readonly ChangeManager myChangeManager;
    [NotNull] private readonly DocumentManager myDocumentManager;
    [NotNull] private readonly IDocumentContextProvider myDocumentContextProvider;
    /// <summary>
    /// Supplies checksums of the live document, which are compared against the checksums recorded
    /// in the PDB.
    /// </summary>
    [NotNull] private readonly IDocumentChecksumsCache myDocumentChecksumsCache;
    [NotNull] private readonly IShellLocks myShellLocks;

    public DocumentStatementRangesBuilder(
      [NotNull] ILogger logger,
      [NotNull] ChangeManager changeManager,
      [NotNull] DocumentManager documentManager, 
      [NotNull] IDocumentContextProvider documentContextProvider,
      [NotNull] IDocumentChecksumsCache documentChecksumsCache,
      [NotNull] IShellLocks shellLocks)
    {
      this.myLogger = logger;
      this.myChangeManager = changeManager;
      this.myDocumentManager = documentManager;
      this.myDocumentContextProvider = documentContextProvider;
      this.myDocumentChecksumsCache = documentChecksumsCache;
      this.myShellLocks = shellLocks;
    }
    
    /// <summary>
    /// The returned task yields the collection built from the current ranges. The subscriptions
    /// made here last for lifetime and keep resetting that same collection after it has been
    /// returned.
    /// </summary>
    public Task<IDocumentStatementRangesCollection> BuildStatementRangesAsync(Lifetime lifetime, [NotNull] IDocument document, [NotNull] FileSystemPath documentFilePath, [NotNull] ILightContainer coverageSnapshotContainer)
    {
      this.myShellLocks.ReentrancyGuard.AssertGuarded();

      var pdbStatementRangesProvider = coverageSnapshotContainer.GetComponent<IPdbStatementRangesProvider>();
      var workspaceContext = coverageSnapshotContainer.GetComponent<IWorkspaceContext>();

      var buildRangesTask = BuildDocumentStatementRangesByPdbStatementRangesAsync(lifetime, document, documentFilePath, workspaceContext, pdbStatementRangesProvider);
      buildRangesTask.LogOnFaulted(this.myLogger);
      // ReSharper disable once AssignNullToNotNullAttribute
      var createCollectionAsync = buildRangesTask
        .ContinueWith(buildTask =>
        {
          var documentModificationStamp = buildTask.Result.DocumentModificationStamp;
          var sortedStatementRangesList = buildTask.Result.SortedStatementRangesList;
          var exactRanges = buildTask.Result.ExactRanges;
          return CreateDocumentStatementRangesCollection(document, workspaceContext, documentModificationStamp, sortedStatementRangesList, exactRanges);
        }, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, myShellLocks.Tasks.Scheduler);

      // Every rebuild request goes through this invocator on the guarded main-thread scheduler.
      // Once lifetime has ended, a request completes at once without rebuilding.
      var runRebuildSequentially = new SequentialTasksInvocator(this.myShellLocks.Tasks.GuardedMainThreadScheduler, () =>
      {
        if (lifetime.IsNotAlive)
          return Task.CompletedTask;
        var rebuildTask = BuildDocumentStatementRangesByPdbStatementRangesAsync(lifetime, document, documentFilePath, workspaceContext, pdbStatementRangesProvider);
        rebuildTask.LogOnFaulted(this.myLogger);
        return rebuildTask
          .ContinueWith(rebuildTask1 =>
          {
            var documentModificationStamp = rebuildTask1.Result.DocumentModificationStamp;
            var sortedStatementRangesList = rebuildTask1.Result.SortedStatementRangesList;
            var exactRanges = rebuildTask1.Result.ExactRanges;
            // ReSharper disable once AssignNullToNotNullAttribute
            createCollectionAsync.ContinueWith(createCollectionTask =>
            {
              var collection = createCollectionTask.Result;
              collection.Reset(documentModificationStamp, sortedStatementRangesList, exactRanges);
            }, lifetime, TaskContinuationOptions.AttachedToParent | TaskContinuationOptions.NotOnFaulted |
                                       TaskContinuationOptions.NotOnCanceled, this.myShellLocks.Tasks.Scheduler);
          }, 
          lifetime, TaskContinuationOptions.OnlyOnRanToCompletion, this.myShellLocks.Tasks.Scheduler);
      });

      // Rebuilds have several triggers: PDB range changes and document context changes request one
      // directly, document edits are batched first, and subclasses may add their own.
      pdbStatementRangesProvider.RangesChanged.Advise(lifetime, runRebuildSequentially.BeginInvoke);
      this.myDocumentContextProvider.ContextChanged.Advise(lifetime, runRebuildSequentially.BeginInvoke);

      AttachRebuildEventToDocumentChanges(lifetime, document, workspaceContext, runRebuildSequentially.BeginInvoke);

      AttachRebuildEventToCustomSignals(lifetime, document, workspaceContext, runRebuildSequentially.BeginInvoke);

      // The cast only adapts the task type. A faulted or cancelled creation task leaves this
      // continuation cancelled.
      return createCollectionAsync
        .ContinueWith(
          t => (IDocumentStatementRangesCollection) t.Result,
          TaskContinuationOptions.NotOnFaulted | TaskContinuationOptions.NotOnCanceled |
          TaskContinuationOptions.ExecuteSynchronously);
    }

    
    protected virtual void AttachRebuildEventToDocumentChanges(
      Lifetime lifetime, 
      IDocument document, 
      IWorkspaceContext workspaceContext, 
      Action rebuildEventHandler)
    {
      // Edits are batched through a grouping event with a 50 ms window, so a burst of changes
      // leads to one rebuild request instead of one per change.
      var documentChangedGroupingEvent = this.myShellLocks.CreateGroupingEvent(
        lifetime, 
        "DocumentStatementRangesBuilder.DocumentChanged", 
        TimeSpan.FromMilliseconds(50), 
        rebuildEventHandler);

      myChangeManager.Changed2.Advise(lifetime, args =>
      {
        // Only ProjectFileDocumentChange entries from the document manager's change provider
        // count. The comparison is by reference, so only this exact document instance triggers a
        // rebuild.
        var projectFileDocumentChange = args.ChangeMap.GetChange<ProjectFileDocumentChange>(this.myDocumentManager.ChangeProvider);
        if (projectFileDocumentChange == null)
          return;
        if (projectFileDocumentChange.Document == document)
          documentChangedGroupingEvent.FireIncomingDontProlongate();
      });
    }

    /// <summary>
    /// Hook for subclasses to attach extra rebuild triggers; the base class attaches none.
    /// </summary>
    protected virtual void AttachRebuildEventToCustomSignals(
      Lifetime lifetime, 
      IDocument document, 
      IWorkspaceContext workspaceContext, 
      Action rebuildEventHandler)
    {
    }


    /// <summary>
    /// Picks which PDB entry to map, in priority order. First choice is the first entry with a
    /// usable checksum that matches the current text. Next is the first entry with no checksum or a
    /// forbidden algorithm. Last resort is the first entry, marked inexact. Example: [A: SHA1
    /// mismatch, B: no checksum] gives B's ranges with exact true, while [A: SHA1 mismatch] alone
    /// gives A's ranges with exact false.
    /// </summary>
    private Task<BuildStatementRangesResult> BuildDocumentStatementRangesByPdbStatementRangesAsync(
      Lifetime lifetime, 
      [NotNull] IDocument document, 
      [NotNull] FileSystemPath documentFilePath, 
      [NotNull] IWorkspaceContext workspaceContext, 
      [NotNull] IPdbStatementRangesProvider pdbStatementRangesProvider)
    {
      var documentContext = this.myDocumentContextProvider.TryGetCurrentDocumentContext(document);

      var statementRangesTask = pdbStatementRangesProvider.GetRanges(documentFilePath.FullPath, documentContext);
      statementRangesTask.LogOnFaulted(this.myLogger);

      var collectionTask = statementRangesTask
        .ContinueWith(t =>
        {
          var documentPdbStatementRangesList = t.Result.AsList();
          // No PDB entries for this file: an empty list, marked exact and stamped with the
          // document's current stamp, which is read under the read lock.
          if (documentPdbStatementRangesList.IsEmpty())
          {
            using (this.myShellLocks.UsingReadLock())
              return new BuildStatementRangesResult(document.LastModificationStamp, EmptyList<StatementTextRange>.InstanceList, true);
          }

          // These are filled as a side effect of the FirstOrDefault predicate. Because
          // FirstOrDefault stops at the first true result, they hold the matching entry's values
          // whenever docInfoByChecksum is non-null.
          int? documentModificationStamp = null;
          DocumentLineInfo[] documentLinesInfo = null;
          var docInfoByChecksum = documentPdbStatementRangesList
            .Where(ranges => ranges.DocumentChecksum != null && !ChecksumAlgorithmsHelper.IsForbiddenAlgorithm(ranges.DocumentChecksum.AlgorithmId))
            .FirstOrDefault(ranges => this.TryGetDocumentInfoByChecksum(document, ranges.DocumentChecksum, workspaceContext, out documentModificationStamp, out documentLinesInfo));
          if (docInfoByChecksum != null)
          {
            return new BuildStatementRangesResult(documentModificationStamp.NotNull(), 
              BuildSortedStatementRangesListRec(docInfoByChecksum.StatementRanges, documentLinesInfo), true);
          }

          var docInfoWithUnknownChecksum = documentPdbStatementRangesList
            .FirstOrDefault(ranges => ranges.DocumentChecksum == null || ChecksumAlgorithmsHelper.IsForbiddenAlgorithm(ranges.DocumentChecksum.AlgorithmId));
          if (docInfoWithUnknownChecksum != null)
          {
            if (myLogger.IsTraceEnabled())
            {
              var details = docInfoWithUnknownChecksum.DocumentChecksum == null
                ? "is unknown"
                : "has not FIPS validated algorithm";
              myLogger.Trace("Checksum for document '{0}' {1}. Statement ranges can be improper", documentFilePath, details);
            }

            int modificationStamp;
            this.GetDocumentInfoForUnknownChecksum(document, workspaceContext, out modificationStamp, out documentLinesInfo);
            return new BuildStatementRangesResult(modificationStamp, 
              BuildSortedStatementRangesListRec(docInfoWithUnknownChecksum.StatementRanges, documentLinesInfo), true);
          }

          // Every entry had a usable checksum and the current text matched none of them, so the
          // first entry's ranges are mapped onto the current lines and flagged as not exact.
          using (this.myShellLocks.UsingReadLock())
          {
            var firstDocInfo = documentPdbStatementRangesList.First();
            documentLinesInfo = PdbStatementRangesConverter.GetDocumentLinesInfo(document);
            return new BuildStatementRangesResult(document.LastModificationStamp, 
              BuildSortedStatementRangesListRec(firstDocInfo.StatementRanges, documentLinesInfo), false);
          }
        }, lifetime, TaskContinuationOptions.OnlyOnRanToCompletion, this.myShellLocks.Tasks.Scheduler);

      return collectionTask;
    }

    /// <summary>
    /// Reads the checksum, line table and stamp inside one read lock, so all three describe the
    /// same document state. On a mismatch both out values are null and false is returned.
    /// </summary>
    protected virtual bool TryGetDocumentInfoByChecksum(
      [NotNull] IDocument document, 
      [NotNull] DocumentChecksum checksum, 
      [NotNull] IWorkspaceContext workspaceContext, 
      out int? modificationStamp, 
      out DocumentLineInfo[] linesInfo)
    {
      using (this.myShellLocks.UsingReadLock())
      {
        // The actual checksum is computed with the PDB entry's own algorithm, so entries that use
        // different algorithms are each compared on their own terms.
        var actualChecksum = this.myDocumentChecksumsCache.GetOrCalculateChecksum(document, checksum.AlgorithmId);

        if (!checksum.Value.StructuralEquals(actualChecksum))
        {
          linesInfo = null;
          modificationStamp = null;
          return false;
        }

        linesInfo = PdbStatementRangesConverter.GetDocumentLinesInfo(document);
        modificationStamp = document.LastModificationStamp;
        return true;
      }
    }

    /// <summary>
    /// Used when the PDB gives no checksum that can be verified: it takes the current stamp and
    /// line table without any comparison.
    /// </summary>
    protected virtual void GetDocumentInfoForUnknownChecksum([NotNull] IDocument document, IWorkspaceContext workspaceContext, out int modificationStamp, out DocumentLineInfo[] linesInfo)
    {
      using (this.myShellLocks.UsingReadLock())
      {
        modificationStamp = document.LastModificationStamp;
        linesInfo = PdbStatementRangesConverter.GetDocumentLinesInfo(document);
      }
    }

    /// <summary>
    /// Converts each PDB statement to a document text range. Its nested statements become its own
    /// sorted child list, or null when there are none, built by a recursive call, and each level is
    /// then sorted by start offset. Example: sibling statements starting at offsets 40 and 10 come
    /// out as [10, 40].
    /// </summary>
    [NotNull]
    private static IList<StatementTextRange> BuildSortedStatementRangesListRec([NotNull] IEnumerable<PdbStatementRange> pdbStatementRanges, DocumentLineInfo[] documentLinesInfo)
    {
      var resultChunkedList = new ChunkList<StatementTextRange>(autoTrim: true);
      foreach (var statement in pdbStatementRanges)
      {
        var statementTextRange = PdbStatementRangesConverter.ConvertToDocumentTextRange(statement.Range, documentLinesInfo);
        var statementNestedStatementRanges = !statement.NestedStatements.IsNullOrEmpty()
          ? BuildSortedStatementRangesListRec(statement.NestedStatements, documentLinesInfo)
          : null;
        resultChunkedList.Add(new StatementTextRange(statementTextRange, statement.StatementId, true, statementNestedStatementRanges));
      }

      QuickSorter.QuickSort(resultChunkedList, (left, right) => left.TextRange.StartOffset.CompareTo(right.TextRange.StartOffset));

      return resultChunkedList;
    }
    
    /// <summary>
    /// Factory hook that lets subclasses return another collection type. The base implementation
    /// uses only the ranges and the exactness flag, and ignores the document, workspace context and
    /// stamp.
    /// </summary>
    protected virtual DocumentStatementRangesCollection CreateDocumentStatementRangesCollection(
      IDocument document,
      IWorkspaceContext workspaceContext,
      int documentModificationStamp,
      IList<StatementTextRange> sortedStatementRangesList,
      bool exactRanges)
    {
      return new DocumentStatementRangesCollection(sortedStatementRangesList, exactRanges);
    }
  }
}
