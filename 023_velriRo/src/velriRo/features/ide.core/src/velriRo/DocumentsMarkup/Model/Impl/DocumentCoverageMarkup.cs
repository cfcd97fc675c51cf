/*
 * Keeps the coverage highlighting model for one document. It follows the active workspace and its
 * coverage snapshot, builds the document's statement ranges and per-statement coverage details in
 * the background, and answers range queries once both are in. The constructor subscribes to
 * workspace and snapshot changes. OnCoverageSnapshotContainerChanged starts both builds and
 * rebuilds coverage details whenever the tree structure or the details change. The Ready handlers
 * store results on the guarded main thread and fire CoverageChanged only when both halves are
 * present, and the query methods must also run there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.Collections.Viewable;
using JetBrains.DataFlow;
using JetBrains.DataFlow.StandardPreconditions;
using JetBrains.DocumentModel;
using JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.Interface;
using JetBrains.velriRo.Ide.Core.Workspaces.Model.Interface;
using JetBrains.velriRo.Shared.LightContainer;
using JetBrains.velriRo.Shared.Logging;
using JetBrains.velriRo.Workspace.Contract;
using JetBrains.velriRo.Workspace.Contract.CoverageAnalysis;
using JetBrains.velriRo.Workspace.Contract.CoverageTree;
using JetBrains.velriRo.Workspace.Contract.DocumentsMarkup;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.Util.Logging;

namespace JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model
{
  internal class DocumentCoverageMarkup : IDocumentCoverageMarkup
  {
    [NotNull] private readonly ILogger myLogger;
    /// <summary>
    /// Parent of every subscription made here; Dispose terminates it.
    /// </summary>
    [NotNull] private readonly LifetimeDefinition myLifetimeDefinition = Lifetime.Define();
    [NotNull] private readonly IDocument myDocument;
    [NotNull] private readonly FileSystemPath myDocumentFilePath;
    [NotNull] private readonly IDocumentStatementRangesBuilder myStatementRangesBuilder;
    [NotNull] private readonly IDocumentStatementsCoverageInfoBuilder myStatementsCoverageInfoBuilder;
    [NotNull] private readonly IShellLocks myShellLocks;
    /// <summary>
    /// Only code holding this token may fire CoverageChanged, so outside subscribers can listen to
    /// it but not raise it.
    /// </summary>
    [NotNull] private readonly ReadonlyToken myReadonlyToken;
    /// <summary>
    /// Each flag turns true when its collection has been delivered, even as null, and is reset when
    /// a new snapshot arrives. A full CoverageChanged fires only when both flags are true.
    /// </summary>
    private bool myDocumentStatementRangesReady;
    private bool myStatementsCoverageInfoReady;
    [CanBeNull] private IDocumentStatementRangesCollection myStatementRangesCollection;
    [CanBeNull] private IStatementsCoverageDetailsCollection myStatementsCoverageDetailsCollection;

    public DocumentCoverageMarkup(
      [NotNull] IDocument document, [NotNull] FileSystemPath documentFilePath,
      [NotNull] IActiveWorkspaceTracker activeWorkspaceTracker,
      [NotNull] IDocumentStatementRangesBuilder statementRangesBuilder,
      [NotNull] IDocumentStatementsCoverageInfoBuilder statementsCoverageInfoBuilder,
      [NotNull] IShellLocks shellLocks)
    {
      myLogger = Logger.GetLogger(GetType());
      myDocument = document;
      myDocumentFilePath = documentFilePath;
      myStatementRangesBuilder = statementRangesBuilder;
      myStatementsCoverageInfoBuilder = statementsCoverageInfoBuilder;
      myShellLocks = shellLocks;
      myReadonlyToken = new ReadonlyToken("DocumentCoverageMarkup.ReadonlyToken");

      CoverageChanged = new JetBrains.DataFlow.Signal<CoverageChangedEventArgs>(myLifetimeDefinition.Lifetime,
        "DocumentCoverageMarkup.CoverageChanged").EnsureReadonly(myLifetimeDefinition.Lifetime, myReadonlyToken);

      // ForEachValue gives each active workspace its own lifetime, which ends when the workspace
      // changes. This drops the previous workspace's snapshot subscriptions.
      activeWorkspaceTracker.ActiveWorkspace.ForEachValue(myLifetimeDefinition.Lifetime, (workspaceActivityLifetime, workspace) =>
      {
        if (workspace == null)
        {
          OnCoverageSnapshotContainerChanged(workspaceActivityLifetime, null);
          return;
        }

        // The same nesting one level down: each snapshot container value gets its own lifetime,
        // which ends on the next snapshot or workspace change.
        workspace.SnapshotContainer.ForEachValue(workspaceActivityLifetime, OnCoverageSnapshotContainerChanged);
      });
    }

    private void OnCoverageSnapshotContainerChanged(Lifetime lifetime, ILightContainer coverageSnapshotContainer)
    {
      // Work runs at once or is queued on the main thread under the snapshot lifetime, so queued
      // work for a superseded snapshot does not run. A null container clears both collections and
      // notifies listeners at once.
      myShellLocks.ExecuteOrQueue(lifetime, "DocumentCoverageMarkup.CoverageSnapshotContainerChanged", () =>
      {
        if (coverageSnapshotContainer == null)
        {
          UpdateStatementRangesCollection(null);
          UpdateCoverageDetailsCollection(null);
          CoverageChanged.Fire(CoverageChangedEventArgs.EverythingChanged, myReadonlyToken);
          return;
        }

        // The flags are reset before the builds start, so neither Ready handler fires a full
        // change until both results for this snapshot are in.
        myDocumentStatementRangesReady = false;
        myStatementsCoverageInfoReady = false;

        var treeStructureProvider = coverageSnapshotContainer.GetComponent<ICoverageTreeStructureProvider>();
        var coverageDetailsProvider = coverageSnapshotContainer.GetComponent<ICoverageDetailsProvider>();

        // Statement ranges are built once per snapshot. Coverage details get a child lifetime so
        // they can be rebuilt on their own.
        BuildStatementRangesAsync(lifetime, coverageSnapshotContainer);
        LifetimeDefinition coverageInfoLifetimeDef = Lifetime.Define(lifetime);
        BuildCoverageInfoAsync(coverageInfoLifetimeDef.Lifetime, coverageSnapshotContainer);

        // On a tree structure or details change, the previous coverage build's lifetime is ended
        // and a new build starts on a fresh child lifetime. The old build's late result is then
        // disposed by OnStatementsCoverageInfoReady. Both signals share this handler and the
        // captured lifetime definition.
        Action onCoverageInfoChanged = () =>
        {
          myShellLocks.ReentrancyGuard.AssertGuarded();
          coverageInfoLifetimeDef.Terminate();
          coverageInfoLifetimeDef = Lifetime.Define(lifetime);
          BuildCoverageInfoAsync(coverageInfoLifetimeDef.Lifetime, coverageSnapshotContainer);
        };

        treeStructureProvider.StructureChanged.Advise(lifetime, onCoverageInfoChanged);
        coverageDetailsProvider.DetailsChanged.Advise(lifetime, onCoverageInfoChanged);
      });
    }

    private void BuildStatementRangesAsync(Lifetime lifetime, [NotNull] ILightContainer coverageSnapshotContainer)
    {
      Task<IDocumentStatementRangesCollection> statementsCollectionTask =
        myStatementRangesBuilder.BuildStatementRangesAsync(lifetime, myDocument, myDocumentFilePath,
          coverageSnapshotContainer);

      // Faults are only logged. A successful result is handed over on the guarded main thread
      // scheduler, where the fields are touched. A cancelled task reaches neither continuation, so
      // nothing is stored and the ready flag stays false.
      statementsCollectionTask.ContinueWith(t => myLogger.LogAggregatedException(t.Exception),
        TaskContinuationOptions.OnlyOnFaulted);
      statementsCollectionTask.ContinueWith(t => OnDocumentStatementRangesReady(lifetime, t.Result),
        CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, myShellLocks.Tasks.GuardedMainThreadScheduler);
    }

    private void BuildCoverageInfoAsync(Lifetime lifetime, [NotNull] ILightContainer coverageSnapshotContainer)
    {
      Task<IStatementsCoverageDetailsCollection> coverageInfoTask =
        myStatementsCoverageInfoBuilder.BuildCoverageInfoAsync(lifetime, myDocumentFilePath,
          coverageSnapshotContainer);

      // Same continuation pattern as for statement ranges: faults are logged, and results go to
      // the guarded main thread.
      coverageInfoTask.ContinueWith(t => myLogger.LogAggregatedException(t.Exception),
        TaskContinuationOptions.OnlyOnFaulted);
      coverageInfoTask.ContinueWith(t => OnStatementsCoverageInfoReady(lifetime, t.Result),
        CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, myShellLocks.Tasks.GuardedMainThreadScheduler);
    }

    private void OnDocumentStatementRangesReady(Lifetime lifetime, [CanBeNull] IDocumentStatementRangesCollection collection)
    {
      // A result whose lifetime has already ended belongs to a superseded build, so it is disposed
      // instead of stored.
      if (!lifetime.IsAlive)
      {
        collection?.Dispose();
        return;
      }

      UpdateStatementRangesCollection(collection);

      // Fires only when the other half is ready. If ranges arrive first, nothing fires here; the
      // coverage info arriving later then fires the single full change.
      if (myStatementsCoverageInfoReady)
        CoverageChanged.Fire(CoverageChangedEventArgs.EverythingChanged, myReadonlyToken);
    }

    private void OnStatementsCoverageInfoReady(Lifetime lifetime, [CanBeNull] IStatementsCoverageDetailsCollection collection)
    {
      if (!lifetime.IsAlive)
      {
        collection?.Dispose();
        return;
      }

      UpdateCoverageDetailsCollection(collection);

      // Mirror of OnDocumentStatementRangesReady with the two roles swapped.
      if (myDocumentStatementRangesReady)
        CoverageChanged.Fire(CoverageChangedEventArgs.EverythingChanged, myReadonlyToken);
    }

    private void UpdateStatementRangesCollection([CanBeNull] IDocumentStatementRangesCollection collection)
    {
      // The replaced collection is disposed here, so this object owns every collection it stores.
      myStatementRangesCollection?.Dispose();

      myDocumentStatementRangesReady = true;
      myStatementRangesCollection = collection;

      // The subscription lasts as long as the new collection. A statement change is reported with
      // an empty method set.
      myStatementRangesCollection?.StatementRangesChanged.Advise(collection.Lifetime, args =>
      {
        myShellLocks.Dispatcher.BeginInvoke("DocumentCoverageMarkup.StatementRangesChanged", () =>
        {
          // order is important, so this is scheduled to run after all statement coverage updates, in a case of simultaneous change notifications
          if (!myStatementsCoverageInfoReady)
            return;

          CoverageChanged.Fire(new CoverageChangedEventArgs(args.ChangedStatements, JetHashSet<CoverageNodeId>.Empty), myReadonlyToken);
        });
      });
    }

    private void UpdateCoverageDetailsCollection([CanBeNull] IStatementsCoverageDetailsCollection collection)
    {
      myStatementsCoverageDetailsCollection?.Dispose();

      myStatementsCoverageInfoReady = true;
      myStatementsCoverageDetailsCollection = collection;

      // A method-level detail change is reported with an empty statement set, and only once
      // statement ranges exist.
      myStatementsCoverageDetailsCollection?.CoverageDetailsChanged.Advise(collection.Lifetime, args =>
      {
        myShellLocks.Dispatcher.BeginInvoke("DocumentCoverageMarkup.CoverageDetailsChanged", () =>
        {
          // order is important, so this is scheduled to run after all statement coverage updates, in a case of simultaneous change notifications
          if (!myDocumentStatementRangesReady)
            return;

          CoverageChanged.Fire(new CoverageChangedEventArgs(JetHashSet<StatementId>.Empty, args.ChangedMethods), myReadonlyToken);
        });
      });
    }

    public IEnumerable<Pair<TextRange, StatementCoverageInfo>> GetCoverageOver(TextRange textRange)
    {
      // Both query methods run on the guarded main thread, where the collections are replaced.
      // They return empty until both collections exist.
      myShellLocks.ReentrancyGuard.AssertGuarded();

      if (myStatementRangesCollection == null || myStatementsCoverageDetailsCollection == null)
        return EmptyList<Pair<TextRange, StatementCoverageInfo>>.InstanceList;

      // ToList forces the lazy recursive walk to finish while the read lock is still held.
      using (myStatementRangesCollection.ReadLock.Using())
      {
        return BuildStatementsCoverageInfoRec(myStatementRangesCollection.GetStatementRangesOver(textRange),
          myStatementRangesCollection.ExactRanges, 0).ToList();
      }
    }

    public IEnumerable<Pair<TextRange, StatementCoverageInfo>> TryGetStatementCoverage(StatementId statementId)
    {
      myShellLocks.ReentrancyGuard.AssertGuarded();

      if (myStatementRangesCollection == null || myStatementsCoverageDetailsCollection == null)
        return EmptyList<Pair<TextRange, StatementCoverageInfo>>.InstanceList;

      using (myStatementRangesCollection.ReadLock.Using())
      {
        // An unknown statement yields nothing. A found statement starts at its own zIndex, so the
        // depth of its nested results continues from there.
        if (!myStatementRangesCollection.TryGetStatementRange(statementId, out var textRange, out var zIndex))
          return EmptyList<Pair<TextRange, StatementCoverageInfo>>.InstanceList;

        return BuildStatementsCoverageInfoRec(new[] { textRange }, myStatementRangesCollection.ExactRanges, zIndex).ToList();
      }
    }

    public bool IsSyncWithDocument()
    {
      myShellLocks.ReentrancyGuard.AssertGuarded();
      // Returns false until statement ranges are delivered for the current snapshot. A delivered
      // null counts as in sync, since there is nothing that can go stale.
      if (!myDocumentStatementRangesReady)
        return false;

      if (myStatementRangesCollection == null)
        return true;

      using (myStatementRangesCollection.ReadLock.Using())
        return myStatementRangesCollection.IsSyncWithDocument();
    }

    /// <summary>
    /// Walks the ranges depth first, yielding each statement before its nested ones, with zIndex
    /// rising by one per nesting level. For example, range A holding B holding C, started at 0,
    /// yields A at 0, B at 1 and C at 2.
    /// </summary>
    private IEnumerable<Pair<TextRange, StatementCoverageInfo>> BuildStatementsCoverageInfoRec(
      IEnumerable<IStatementTextRange> statementRanges, bool exactRanges, int zIndex)
    {
      foreach (IStatementTextRange range in statementRanges)
      {
        StatementRangeStatus status = GetStatementRangeStatus(range.StatementId, range.IsValid, exactRanges);
        var statementInfo = new StatementInfo(range.StatementId, status, zIndex);

        IStatementCoverageDetails coverageDetails = myStatementsCoverageDetailsCollection.GetCoverageDetails(range
          .StatementId);
        var coverageInfo = new StatementCoverageInfo(statementInfo, coverageDetails);
        yield return Pair.Of(range.TextRange, coverageInfo);

        if (range.NestedStatements.IsNullOrEmpty())
          continue;

        foreach (Pair<TextRange, StatementCoverageInfo> nested in BuildStatementsCoverageInfoRec(range.NestedStatements,
          exactRanges, zIndex + 1))
          yield return nested;
      }
    }

    /// <summary>
    /// Checks run in order. Inexact ranges make every statement Outdated; otherwise synthetic ids
    /// are New, valid ranges are Normal, and the rest are Modified. So when exactRanges is false,
    /// even a valid statement is Outdated.
    /// </summary>
    private static StatementRangeStatus GetStatementRangeStatus(StatementId statementId, bool isValid,
      bool exactRanges)
    {
      if (!exactRanges)
        return StatementRangeStatus.Outdated;

      if (statementId.IsSynthetic())
        return StatementRangeStatus.New;

      if (isValid)
        return StatementRangeStatus.Normal;

      return StatementRangeStatus.Modified;
    }

    public JetBrains.DataFlow.ISignal<CoverageChangedEventArgs> CoverageChanged { get; }

    /// <summary>
    /// The collections are disposed first. Ending the lifetime then also ends every nested
    /// workspace, snapshot and coverage-build lifetime created under it.
    /// </summary>
    public void Dispose()
    {
      myStatementRangesCollection?.Dispose();
      myStatementsCoverageDetailsCollection?.Dispose();
      myLifetimeDefinition.Terminate();
    }
  }
}
