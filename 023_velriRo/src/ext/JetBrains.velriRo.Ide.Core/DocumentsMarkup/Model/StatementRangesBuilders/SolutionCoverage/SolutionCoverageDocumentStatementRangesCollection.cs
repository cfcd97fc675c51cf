/*
 * Keeps a document's statement ranges aligned with the edits recorded by the coverage change
 * tracker. On creation it synchronously replays every change since the given modification stamp.
 * It then subscribes to the tracker's DocumentChanged signal for this document, grouping bursts
 * within 50 ms into a single replay. Replays run as a chain of continuations on the threading
 * scheduler, so they execute one after another. Each applied change shifts the sorted ranges under
 * the write lock and advances the stored stamp. A reset replaces the data, cancels pending replays
 * and signals that all statements changed.
 */
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.velriRo.Workspace.Contract.DocumentsMarkup;
using JetBrains.DocumentModel;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.Util.Logging;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Diagnostics;

namespace JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders.SolutionCoverage
{
  internal class SolutionCoverageDocumentStatementRangesCollection : DocumentStatementRangesCollection
  {
    [NotNull]
    private readonly ILogger myLogger;
    [NotNull]
    private readonly IDocument myDocument;
    [NotNull]
    private readonly ISolutionCoverageDocumentChangesTracker myDocumentChangesTracker;
    [NotNull]
    private readonly IThreading myThreading;

    /// <summary>
    /// Stamp of the last change applied to the ranges; the tracker is asked for changes newer than
    /// this.
    /// </summary>
    private int myDocumentModificationStamp;
    /// <summary>
    /// Counter for new synthetic statement ids handed out by StatementRangesUpdater; it only
    /// increases and is not reset on data reset.
    /// </summary>
    private int myNextSyntheticStatementIndex;

    /// <summary>
    /// Tail of the replay chain; each new replay is appended to it as a continuation.
    /// </summary>
    private Task myApplyChangesTask;
    private CancellationTokenSource myApplyChangesTaskCts;

    public SolutionCoverageDocumentStatementRangesCollection(int documentModificationStamp, IEnumerable<StatementTextRange> sortedStatementRanges, bool exactRanges, [NotNull] IDocument document, [NotNull] ISolutionCoverageDocumentChangesTracker documentChangesTracker, [NotNull] IThreading threading)
      : base(sortedStatementRanges, exactRanges)
    {
      myLogger = Logger.GetLogger(GetType());

      this.myDocument = document;
      this.myDocumentChangesTracker = documentChangesTracker;
      this.myThreading = threading;

      this.myDocumentModificationStamp = documentModificationStamp;
      var documentChangedGroupingEvent = myThreading.CreateGroupingEvent(Lifetime, "SolutionCoverageDocumentStatementRangesCollection.DocumentChanged", TimeSpan.FromMilliseconds(50), null);
      documentChangedGroupingEvent.Outgoing.Advise(Lifetime, arg =>
      {
        using (Lock.WriteLock.Using())
        {
          StartNewApplyChangesTask(cancelPrevious: false, raiseRangesChangedEvent: true, "Processing current document changes after document has been changed");
        }
      });
      // The chain starts from a task that completes only after the initial replay below, so
      // grouped events fired during construction queue behind it.
      var getTheFirstChangesTaskCompletionSource = new TaskCompletionSource<Missing>();
      myApplyChangesTask = getTheFirstChangesTaskCompletionSource.Task;
      myDocumentChangesTracker.DocumentChanged.Advise(Lifetime, (changedDocument) =>
      {
        if (ReferenceEquals(changedDocument, document))
          documentChangedGroupingEvent.FireIncomingDontProlongate();
      });
      myLogger.Trace("Processing current document changes after collection has been created");
      // Runs on the constructing thread and cannot be cancelled; its result is ignored and no
      // ranges-changed signal is raised.
      ApplyCurrentDocumentChanges(CancellationToken.None, out _);
      myLogger.Trace("Processing document changes finished");
      getTheFirstChangesTaskCompletionSource.SetResult(Missing.Value);
    }

    public override bool IsSyncWithDocument()
    {
      LogEx.Assert(myLogger, Lock.ReadLock.HasReadAccess(Thread.CurrentThread), "Read lock must be acquired");
      // The collection is in sync when the tracker holds no change newer than the applied stamp.
      return !myDocumentChangesTracker.HasChanges(myDocument, myDocumentModificationStamp);
    }

    protected override void ResetDataUnderWriteLock(int documentModificationStamp, IEnumerable<StatementTextRange> sortedStatementRanges, bool exactRanges)
    {
      myDocumentModificationStamp = documentModificationStamp;
      base.ResetDataUnderWriteLock(documentModificationStamp, sortedStatementRanges, exactRanges);
      // The all-statements signal is raised once the replay ends, whether it ran, faulted or was
      // cancelled, because this continuation has no completion filter.
      StartNewApplyChangesTask(cancelPrevious: true, raiseRangesChangedEvent: false, "Processing current document changes after collection has been reset")
        .ContinueWith(_ => RaiseStatementRangesChangedSignal(StatementRangesChangedEventArgs.AllStatementsChanged), TaskContinuationOptions.ExecuteSynchronously);
    }

    protected override void AfterReset() {}

    [NotNull]
    private Task StartNewApplyChangesTask(bool cancelPrevious, bool raiseRangesChangedEvent, string taskName)
    {
      // Cancelling swaps in a fresh token source, so only earlier replays see the cancellation.
      // Otherwise the existing token is reused, and the OnlyOnRanToCompletion continuation is
      // skipped if the previous replay faulted or was cancelled.
      if (cancelPrevious)
      {
        myApplyChangesTaskCts?.Cancel();
        myApplyChangesTaskCts = new CancellationTokenSource();
      }
      else if (myApplyChangesTaskCts == null)
        myApplyChangesTaskCts = new CancellationTokenSource();

      var cancellationToken = myApplyChangesTaskCts.Token;
      myApplyChangesTask = myApplyChangesTask.ContinueWith(_ =>
      {
        myLogger.Trace(taskName);
        // changedStatements collects the ids touched by every edit applied in this replay.
        var changesFound = ApplyCurrentDocumentChanges(cancellationToken, out var changedStatements);
        if (changesFound && raiseRangesChangedEvent)
          RaiseStatementRangesChangedSignal(new StatementRangesChangedEventArgs(changedStatements));
        LogEx.Trace(myLogger)?.Log($"Document changes processing finished. Changes found={changesFound}");
      }, cancellationToken, cancelPrevious ? TaskContinuationOptions.None : TaskContinuationOptions.OnlyOnRanToCompletion, myThreading.Tasks.Scheduler);
      return myApplyChangesTask;
    }

    private bool ApplyCurrentDocumentChanges(CancellationToken cancellationToken, [NotNull] out IReadOnlySet<StatementId> changedStatements)
    {
      var changedStatementsSet = new JetHashSet<StatementId>();
      changedStatements = changedStatementsSet;
      var documentChangesInfos = myDocumentChangesTracker.GetChanges(myDocument, myDocumentModificationStamp);
      var changesFound = false;
      // The write lock is taken per change, so readers can interleave between edits; cancellation
      // is checked before each edit.
      foreach (var documentChangesInfo in documentChangesInfos)
        using (Lock.WriteLock.Using())
        {
          cancellationToken.ThrowIfCancellationRequested();
          StatementRangesUpdater.UpdateStatementRangesList(SortedStatementRangesList, documentChangesInfo.OldRange, documentChangesInfo.NewRangeLength, documentChangesInfo.NewTextIsEmpty, () => myNextSyntheticStatementIndex++, changedStatementsSet);
          // The stamp advances with each change, so a cancelled replay leaves the ranges matching
          // the last edit applied.
          myDocumentModificationStamp = documentChangesInfo.NewModificationStamp;
          changesFound = true;
        }
      return changesFound;
    }
  }
}
