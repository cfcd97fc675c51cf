/*
 * Keeps the coverage highlighters of each open editor document in step with that document's
 * coverage markup and a few highlighting settings. The constructor subscribes once per markup
 * adapter, and every coverage or setting change calls OnDocumentCoverageChanged. That method
 * appends UpdateHighlightersAsync to one task chain shared by all documents, so updates run one
 * after another on the guarded main-thread scheduler. Each update works out which statements need
 * their backgrounds and line markers removed and rebuilt, or only refreshed. It then reads the new
 * coverage in an interruptable read activity, sends the changes to the markup contributor and
 * records them in the per-document DocumentHighlightersInfo held in myDocumentsInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.Diagnostics;
using JetBrains.DocumentModel;
using JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.Interface;
using JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.Interface.UnitTesting;
using JetBrains.velriRo.Ide.Core.Highlighting.Model.Interface;
using JetBrains.velriRo.Ide.Core.Highlighting.Model.Interface.MarkerTooltipBuilders.SimpleCoverage;
using JetBrains.velriRo.Ide.Core.Highlighting.Model.Interface.MarkerTooltipBuilders.UnitTesting;
using JetBrains.velriRo.RiderPlugin.Backend.Highlighting.Background;
using JetBrains.velriRo.RiderPlugin.Backend.Highlighting.LineMarkers;
using JetBrains.velriRo.Shared.Logging;
using JetBrains.velriRo.Workspace.Contract.DocumentsMarkup;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Host.Features.Daemon;
using JetBrains.Rider.Model;
using JetBrains.TextControl.DocumentMarkup;
using JetBrains.UI.RichText;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace JetBrains.velriRo.RiderPlugin.Backend.Highlighting
{
  /// <summary>
  /// Solution-wide component that holds one DocumentHighlightersInfo per document and a single
  /// update chain that every document's updates pass through.
  /// </summary>
  [SolutionComponent]
  internal class VelriRoRiderMarkupModelContributor
  {
    /// <summary>
    /// Total number of added, removed and updated highlighters at which SendHighlighters stops
    /// making one call and splits the work. The chunks are sized so that each call carries about
    /// this many highlighters in all.
    /// </summary>
    private const int SendHighlightersLimit = 200;

    private readonly Lifetime myLifetime;
    private readonly ILogger myLogger;
    private readonly IGlobalHighlightingState myHighlightingState;
    private readonly IHighlightingAttributeRegistry myHighlightingAttributeRegistry;
    private readonly ISimpleCoverageMarkerTooltipBuilder mySimpleCoverageMarkerTooltipBuilder;
    private readonly IUnitTestsCoverageMarkerTooltipBuilder myUnitTestsCoverageMarkerTooltipBuilder;
    private readonly IShellLocks myShellLocks;
    private readonly IProperty<HighlightingMode> myHighlightingMode;
    private readonly IProperty<bool> myUseShapedMarkers;
    private readonly IProperty<bool> myConsiderTestResults;
    /// <summary>
    /// Highlighters currently shown, per document. UpdateHighlightersAsync creates an entry on a
    /// document's first update, and the entry is removed when that document's adapter lifetime
    /// ends.
    /// </summary>
    private readonly IDictionary<IDocument, DocumentHighlightersInfo> myDocumentsInfo;

    /// <summary>
    /// Tail of the shared update chain. It starts out completed, so the first update runs at once,
    /// and each later update is appended behind the one before it.
    /// </summary>
    private Task myUpdateHighlightersTask;

    public VelriRoRiderMarkupModelContributor(Lifetime lifetime, ILogger logger, IGlobalHighlightingState highlightingState,
      IHighlightingAttributeRegistry highlightingAttributeRegistry, ISimpleCoverageMarkerTooltipBuilder simpleCoverageMarkerTooltipBuilder,
      IUnitTestsCoverageMarkerTooltipBuilder unitTestsCoverageMarkerTooltipBuilder, IShellLocks shellLocks, ISettingsStore settingsStore,
      RiderMarkupHost riderMarkupHost, IDocumentCoverageMarkupProvider documentCoverageMarkupProvider)
    {
      myLifetime = lifetime;
      myLogger = logger;
      myHighlightingState = highlightingState;
      myHighlightingAttributeRegistry = highlightingAttributeRegistry;
      mySimpleCoverageMarkerTooltipBuilder = simpleCoverageMarkerTooltipBuilder;
      myUnitTestsCoverageMarkerTooltipBuilder = unitTestsCoverageMarkerTooltipBuilder;
      myShellLocks = shellLocks;
      // The binding is live, so the three properties below follow setting changes, and their
      // Change signals trigger rebuilds.
      var settings = settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide);
      myHighlightingMode = settings.GetValueProperty(lifetime, (HighlightingSettings s) => s.HighlightingMode);
      myUseShapedMarkers = settings.GetValueProperty(lifetime, (HighlightingSettings s) => s.UseShapedMarkers);
      myConsiderTestResults = settings.GetValueProperty(lifetime, (HighlightingSettings s) => s.ConsiderUnitTestResultsInHighlightingColors);
      myDocumentsInfo = new Dictionary<IDocument, DocumentHighlightersInfo>();
      myUpdateHighlightersTask = Task.CompletedTask;

      // each document open in an editor: its coverage markup's changes, and those of the settings, update its highlighters
      riderMarkupHost.MarkupAdapters.View(lifetime, (adapterLifetime, adapter) =>
      {
        // A document without coverage markup gets no subscriptions and no highlighters.
        var documentCoverageMarkup = documentCoverageMarkupProvider.TryGetOrCreateCoverageMarkup(adapter.Document, adapterLifetime);
        if (documentCoverageMarkup == null)
          return;
        // One contributor is made per adapter and captured by Update, so all updates for this
        // document go through the same contributor.
        var contributor = new RiderMarkupModelContributor(adapter);
        void Update(CoverageChangedEventArgs args) => OnDocumentCoverageChanged(adapterLifetime, args, contributor, documentCoverageMarkup);
        documentCoverageMarkup.CoverageChanged.Advise(adapterLifetime, Update);
        // A change to the mode, to shaped markers, to test-result colouring or to the global
        // enabled flag can alter every highlighter, so each of them triggers a full
        // EverythingChanged update.
        myHighlightingMode.Change.Advise(adapterLifetime, _ => Update(CoverageChangedEventArgs.EverythingChanged));
        foreach (var change in new[] { myUseShapedMarkers.Change, myConsiderTestResults.Change, highlightingState.HighlightingEnabled.Change })
          change.Advise(adapterLifetime, _ => Update(CoverageChangedEventArgs.EverythingChanged));
        // Dropping the document's record when its editor closes keeps a reopened document from
        // being matched against highlighters that no longer exist. The removal is queued under the
        // component lifetime rather than the ending adapter lifetime.
        adapterLifetime.OnTermination(() => shellLocks.ExecuteOrQueue(lifetime, "VelriRoRiderMarkupModelContributor.EditorClosed", () => myDocumentsInfo.Remove(adapter.Document)));
        // The first full update draws highlighters for the document as soon as it is opened.
        Update(CoverageChangedEventArgs.EverythingChanged);
      });
    }

    /// <summary>
    /// Appends one update to the shared chain. Unwrap makes the next link wait for the task that
    /// UpdateHighlightersAsync returns. That task completes only when the read activity finishes or
    /// is cancelled, possibly after several retries, so two updates never overlap.
    /// </summary>
    private void OnDocumentCoverageChanged(
      Lifetime lifetime, CoverageChangedEventArgs args,
      RiderMarkupModelContributor markupModelContributor, IDocumentCoverageMarkup documentCoverageMarkup)
    {
      myUpdateHighlightersTask = myUpdateHighlightersTask
        .ContinueWith(_ =>
          UpdateHighlightersAsync(lifetime, args, markupModelContributor, documentCoverageMarkup),
          lifetime, TaskContinuationOptions.None, myShellLocks.Tasks.GuardedMainThreadScheduler)
        .Unwrap();
      // The next link is added with TaskContinuationOptions.None, so it runs however this update
      // ended and one faulted update does not stop later ones. This side continuation only logs
      // faults; it skips success and cancellation and is not part of the chain.
      myUpdateHighlightersTask.ContinueWith(
        t => myLogger.LogAggregatedException(t.Exception), TaskContinuationOptions.NotOnRanToCompletion |
                                                           TaskContinuationOptions.NotOnCanceled |
                                                           TaskContinuationOptions.ExecuteSynchronously);
    }

    /// <summary>
    /// Computes which statements to remove, rebuild or refresh, then starts a read activity and
    /// returns a task. That task is completed, or cancelled, from the activity callbacks rather
    /// than when this method returns.
    /// </summary>
    [NotNull]
    private Task UpdateHighlightersAsync(
      Lifetime lifetime, CoverageChangedEventArgs args,
      RiderMarkupModelContributor markupModelContributor, IDocumentCoverageMarkup documentCoverageMarkup)
    {
      var document = markupModelContributor.DocumentMarkup.Document;
      var documentMoniker = document.Moniker;
      myLogger.Trace()?.Log($"Updating highlighters in document '{documentMoniker}'");

      // A document's first update finds no record and starts from an empty one, so every statement
      // counts as new.
      var validDocumentInfo = myDocumentsInfo.GetOrCreateValue(document, () => new DocumentHighlightersInfo());

      // The removal sets hold statements whose highlighters are dropped and, where the mode still
      // draws them, rebuilt from fresh coverage. The update sets hold statements whose existing
      // highlighters keep their ranges and only get new attributes.
      var statementsToRemoveBackgrounds = new JetHashSet<StatementId>();
      var statementsToRemoveLineMarkers = new JetHashSet<StatementId>();
      var statementsToUpdateLineMarkers = new JetHashSet<StatementId>();
      var statementsToUpdateBackgrounds = new JetHashSet<StatementId>();
      var statementsToRemoveOrUpdateHighlighters = new JetHashSet<StatementId>();

      // When this is set, FuncStart reads coverage for the whole document instead of only the
      // affected statements.
      bool everythingChanged = false;
      // A null list of changed ranges is treated as a full change: every stored background and
      // line marker is removed, and any statement still drawn is rebuilt.
      if (args.StatementsWithChangedRanges == null)
      {
        everythingChanged = true;
        statementsToRemoveBackgrounds.AddRange(validDocumentInfo.StatementBackgrounds.Keys);
        statementsToRemoveLineMarkers.AddRange(validDocumentInfo.StatementLineMarkers.Keys);
      }
      else
      {
        // CoverageMarkers mode draws no backgrounds, so all stored ones go. In other modes only
        // statements whose ranges changed lose their backgrounds.
        if (myHighlightingMode.Value is HighlightingMode.CoverageMarkers)
          statementsToRemoveBackgrounds.AddRange(validDocumentInfo.StatementBackgrounds.Keys);
        else if (args.StatementsWithChangedRanges.Count > 0)
          statementsToRemoveBackgrounds.AddRange(args.StatementsWithChangedRanges);

        // CoverageLines mode draws no line markers, so all stored ones go. Otherwise one marker
        // can span several statements, so a moved statement removes every statement linked to it
        // through shared markers. For example, if A and B share M1 and B and C share M2, a change
        // to A removes A, B and C.
        if (myHighlightingMode.Value is HighlightingMode.CoverageLines)
          statementsToRemoveLineMarkers.AddRange(validDocumentInfo.StatementLineMarkers.Keys);
        else if (args.StatementsWithChangedRanges.Count > 0)
        {
          var ids = args.StatementsWithChangedRanges.SelectMany(id =>
            validDocumentInfo.GetStatementsWithCommonLineMarkers(id));
          statementsToRemoveLineMarkers.AddRange(ids);
        }

        // A null list of methods means every remaining highlighter, except those already marked
        // for removal, gets refreshed in place. It also sets everythingChanged, so the whole
        // document's coverage is read.
        if (args.MethodsWithChangedCoverageDetails == null)
        {
          everythingChanged = true;
          statementsToUpdateBackgrounds.AddRange(validDocumentInfo.StatementBackgrounds.Keys
            .Where(id => !statementsToRemoveBackgrounds.Contains(id)));
          statementsToUpdateLineMarkers.AddRange(validDocumentInfo.StatementLineMarkers.Keys
            .Where(id => !statementsToRemoveLineMarkers.Contains(id)));
        }
        else if (args.MethodsWithChangedCoverageDetails.Count > 0)
        {
          // Only statements whose MethodNodeId is in the changed-methods list are refreshed. An
          // empty list refreshes nothing.
          statementsToUpdateBackgrounds.AddRange(validDocumentInfo.StatementBackgrounds.Keys
            .Where(id => !statementsToRemoveBackgrounds.Contains(id) &&
                         args.MethodsWithChangedCoverageDetails.Contains(id.MethodNodeId)));
          statementsToUpdateLineMarkers.AddRange(validDocumentInfo.StatementLineMarkers.Keys
            .Where(id => !statementsToRemoveLineMarkers.Contains(id) &&
                         args.MethodsWithChangedCoverageDetails.Contains(id.MethodNodeId)));
        }
      }

      // In a partial update FuncStart fetches coverage only for the union of these four sets,
      // because those are the only statements whose highlighters are rebuilt or refreshed.
      if (!everythingChanged)
      {
        statementsToRemoveOrUpdateHighlighters.AddRange(statementsToRemoveBackgrounds);
        statementsToRemoveOrUpdateHighlighters.AddRange(statementsToRemoveLineMarkers);
        statementsToRemoveOrUpdateHighlighters.AddRange(statementsToUpdateBackgrounds);
        statementsToRemoveOrUpdateHighlighters.AddRange(statementsToUpdateLineMarkers);
      }

      // Carries no value; it only signals to the chain that this update has ended, whether it
      // succeeded, was cancelled or failed in a logged step.
      var readActivityTaskCompletionSource = new TaskCompletionSource<Missing>();
      if (myLogger.IsTraceEnabled())
        readActivityTaskCompletionSource.Task.ContinueWith(t =>
        {
          string status = t.IsCanceled ? "canceled" : t.IsFaulted ? "faulted" : "finished";
          myLogger.Trace("Updating highlighters in document '{0}' {1}",
            documentMoniker, status);
        }, TaskContinuationOptions.ExecuteSynchronously);

      StartReadActivity();

      return readActivityTaskCompletionSource.Task;

      // Retries the start 100 ms later under the component lifetime. If the adapter lifetime has
      // ended by then, the update is cancelled instead, so the chain moves on.
      void PostponedStartReadActivity()
      {
        myShellLocks.QueueAt(myLifetime, "VelriRoRiderMarkupModelContributor.PostponedStartReadActivity",
          TimeSpan.FromMilliseconds(100), () =>
          {
            if (!lifetime.IsAlive)
              readActivityTaskCompletionSource.TrySetCanceled();
            else
              StartReadActivity();
          });
      }

      // Fresh result collections are built on every attempt, so a cancelled or restarted run
      // leaves no partial results behind. The statement sets computed above are shared by all
      // attempts.
      void StartReadActivity()
      {
        var backgroundsToAdd = new OneToListMap<StatementId, RiderCoverageBackgroundHighlighter>();
        var lineMarkersToAdd = new OneToListMap<RiderCoverageLineMarkerHighlighter, StatementId>();
        var highlightersToUpdate = new JetHashSet<IHighlighter>();
        IEnumerable<Pair<TextRange, StatementCoverageInfo>> newDocumentCoverageInfo = null;
        // The third argument reports whether the adapter lifetime has ended, that is, whether the
        // document's editor is gone.
        var activity = new InterruptableReadActivityThe(myLifetime, myShellLocks, () => !lifetime.IsAlive)
        {
          FuncStart = () =>
          {
            // Markup that still has unprocessed document edits would report ranges that don't
            // match the text. When the OperationCanceledException thrown here reaches the catch
            // around DoStart, a retry is scheduled 100 ms later.
            if (!documentCoverageMarkup.IsSyncWithDocument())
            {
              myLogger.Trace("Coverage markup has unprocessed document changes");
              throw new OperationCanceledException();
            }

            if (everythingChanged)
            {
              myLogger.Trace()?.Log(
                $"Everything changed signal received. DocumentRange={document.DocumentRange}");
              newDocumentCoverageInfo = documentCoverageMarkup.GetCoverageOver(document.DocumentRange);
            }
            else
            {
              myLogger.Trace("Specific statements changed signal received");

              var newCoverageInfo = new List<Pair<TextRange, StatementCoverageInfo>>();
              newDocumentCoverageInfo = newCoverageInfo;

              // The pairs returned for different requested ids can name the same statement.
              // Checking each pair's own StatementId keeps a statement from being added twice.
              var alreadyProcessedStatements = new JetHashSet<StatementId>();
              foreach (var id in statementsToRemoveOrUpdateHighlighters)
              {
                var cookies = documentCoverageMarkup.TryGetStatementCoverage(id);
                foreach (var cookie in cookies)
                  if (alreadyProcessedStatements.Add(cookie.Second.StatementInfo.StatementId))
                    newCoverageInfo.Add(cookie);
              }
            }

            if (myLogger.IsTraceEnabled())
              myLogger.Trace("New coverage info: {0}", newDocumentCoverageInfo.Select(p =>
                $"[Range={p.First}, " +
                $"Status={p.Second.StatementInfo.RangeStatus}, " +
                $"ZIndex={p.Second.StatementInfo.ZIndex}, " +
                $"IsCovered={p.Second.CoverageDetails.IsCovered}]").Join(", "));
          },
          FuncRun = () =>
          {
            // With highlighting disabled nothing new is built. FuncCompleted still removes
            // everything in the removal sets, so a full change with highlighting off clears the
            // document.
            if (!myHighlightingState.HighlightingEnabled.Value)
              return;
            // The mode is read once, so the whole run uses a single mode even if the setting
            // changes while it runs. That change queues its own update.
            var localHighlightingMode = myHighlightingMode.Value;

            // Holds only non-empty lines, in ascending offset order, which FindLine's binary
            // search depends on.
            var linesInfo = GetLinesInfo(document);
            if (myLogger.IsTraceEnabled())
              myLogger.Trace("Lines info: {0}", linesInfo.Select(l => $"[{l.Number}, {l.Range}]").Join(", "));

            // valuableLineRanges caches each line's trimmed range. perLineStatements maps each
            // document line to the statements that need new line markers there.
            // statementsCoverageInfo indexes all fetched coverage for the refresh steps below.
            var valuableLineRanges = new Dictionary<Int32<DocLine>, TextRange>();
            var perLineStatements = new OneToSetMap<Int32<DocLine>, StatementId>();
            var statementsCoverageInfo = new Dictionary<StatementId, StatementCoverageInfo>();
            foreach (var (range, statementCoverageInfo) in newDocumentCoverageInfo)
            {
              InterruptableActivityCookie.CheckAndThrow();
              var statementId = statementCoverageInfo.StatementInfo.StatementId;

              statementsCoverageInfo[statementId] = statementCoverageInfo;

              // A statement needs a new background only when the mode draws backgrounds and the
              // statement either has none yet or is losing its old ones. Statements that are only
              // refreshed keep their existing highlighters.
              var needToAddBackground = localHighlightingMode is not (HighlightingMode.CoverageMarkers) &&
                                        (!validDocumentInfo.StatementBackgrounds.ContainsKey(statementId) ||
                                         statementsToRemoveBackgrounds.Contains(statementId));

              var needToAddLineMarker = localHighlightingMode is not (HighlightingMode.CoverageLines) &&
                                        (!validDocumentInfo.StatementLineMarkers.ContainsKey(statementId) ||
                                         statementsToRemoveLineMarkers.Contains(statementId));
              if (!needToAddBackground && !needToAddLineMarker)
                continue;

              // Lines [0,10), [12,20) and [25,30) with range [15,26) give first index 1 and last
              // index 2. A range [21,24) lying in a blank gap gives first index 2 and last index 1
              // and is skipped. A start past the last non-empty line gives Count.
              var firstLineRangeIndex = FindLine(linesInfo, range.StartOffset).NearestIndexNotBelowTargetOrCount;
              if (firstLineRangeIndex == linesInfo.Count)
                continue;

              var lastLineRangeIndex = FindLine(linesInfo, range.EndOffset).NearestIndexNotAboveTargetOrMinus1;
              if (lastLineRangeIndex < firstLineRangeIndex)
                continue;

              // Trimmed ranges are cached for every spanned line, because both background parts
              // and marker endpoints use them.
              for (var i = firstLineRangeIndex; i <= lastLineRangeIndex; i++)
                if (!valuableLineRanges.ContainsKey(linesInfo[i].Number))
                  valuableLineRanges[linesInfo[i].Number] = GetValuableLineRange(linesInfo[i], document);

              // This loop goes by document line number, not by index, so blank lines inside a
              // statement are registered too. Runs of lines then stay unbroken across blank lines,
              // which is why the marker offsets below fall back to document line offsets for lines
              // with no cached range.
              if (needToAddLineMarker)
                for (var i = linesInfo[firstLineRangeIndex].Number; i <= linesInfo[lastLineRangeIndex].Number; ++i)
                  perLineStatements.Add(i, statementId);

              if (needToAddBackground)
              {
                var valuableTextRangeParts = GetValuableTextRangeParts(
                  range, linesInfo, firstLineRangeIndex, lastLineRangeIndex, valuableLineRanges);

                if (myLogger.IsTraceEnabled())
                  myLogger.Trace("Valuable text ranges: {0} => [{1}]", range,
                    valuableTextRangeParts.Select(r => r.ToString()).Join(", "));

                // A statement whose spanned text is only whitespace gets no background.
                if (valuableTextRangeParts.IsEmpty())
                  continue;

                var highlighters = valuableTextRangeParts.Select(rangePart =>
                  CreateBackgroundHighlighter(document, rangePart, statementCoverageInfo));
                backgroundsToAdd.AddValueRange(statementId, highlighters);
              }
            }

            // Refreshes keep the existing backgrounds and only recompute their attribute and
            // layer. A statement missing from the fetched coverage is left as it was.
            foreach (var id in statementsToUpdateBackgrounds)
            {
              InterruptableActivityCookie.CheckAndThrow();
              if (statementsCoverageInfo.TryGetValue(id, out var info))
              {
                SetBackgroundHighlightersProperties(
                  validDocumentInfo.StatementBackgrounds[id].ToArray(), info);
                highlightersToUpdate.AddRange(validDocumentInfo.StatementBackgrounds[id]);
              }
            }

            // Each marker touched by a refreshed statement is collected once, then recomputed from
            // all of its involved statements, not only the refreshed ones.
            var updatedLineMarkers = new JetHashSet<RiderCoverageLineMarkerHighlighter>();
            foreach (var id in statementsToUpdateLineMarkers)
            {
              InterruptableActivityCookie.CheckAndThrow();
              foreach (var lineMarker in validDocumentInfo.StatementLineMarkers[id])
                updatedLineMarkers.Add(lineMarker);
            }

            foreach (var lineMarker in updatedLineMarkers)
            {
              InterruptableActivityCookie.CheckAndThrow();
              var updatedCoverageInfo = new List<StatementCoverageInfo>();
              foreach (var id in validDocumentInfo.GetInvolvedStatements(lineMarker))
                if (statementsCoverageInfo.TryGetValue(id, out var info))
                  updatedCoverageInfo.Add(info);
              SetLineMarkerHighlighterProperties(lineMarker, updatedCoverageInfo);
              highlightersToUpdate.Add(lineMarker);
            }

            if (perLineStatements.Count == 0)
              return;

            // Markers cover maximal runs of consecutive lines that carry exactly the same
            // statement set. markerStartOffset is the start of the current run, at the first
            // line's trimmed text when that line has any.
            var sortedLineNumbers = perLineStatements.Keys.OrderBy().ToList();
            int markerStartOffset = valuableLineRanges.ContainsKey(sortedLineNumbers[0])
              ? valuableLineRanges[sortedLineNumbers[0]].StartOffset
              : document.GetLineStartOffset(sortedLineNumbers[0]);
            void AddMarkerForStatementsOnSeveralLines(Int32<DocLine> lastLineNumber)
            {
              var sorted = perLineStatements[lastLineNumber].Select(statementId =>
                statementsCoverageInfo[statementId]).OrderByDescending(info => info.StatementInfo.ZIndex).ToList();
              int maxZIndex = sorted.First().StatementInfo.ZIndex;
              var statementCoverageInfo = sorted.TakeWhile(info => info.StatementInfo.ZIndex == maxZIndex).ToList();

              int text_range_end = valuableLineRanges.ContainsKey(lastLineNumber)
                ? valuableLineRanges[lastLineNumber].EndOffset
                : document.GetLineEndOffsetNoLineBreak(lastLineNumber);
              var highlighter = CreateLineMarkerHighlighter(document,
                new TextRange(markerStartOffset, text_range_end),
                statementCoverageInfo);
              lineMarkersToAdd.AddValueRange(highlighter, perLineStatements[lastLineNumber]);
            }

            for (var i = 1; i < sortedLineNumbers.Count; ++i)
            {
              InterruptableActivityCookie.CheckAndThrow();
              var currentLineNumber = sortedLineNumbers[i];
              var previousLineNumber = sortedLineNumbers[i - 1];
              if (previousLineNumber != currentLineNumber.Minus1() ||
                  !perLineStatements[previousLineNumber].IsEquivalentTo(perLineStatements[currentLineNumber]))
              {
                AddMarkerForStatementsOnSeveralLines(previousLineNumber);
                markerStartOffset = valuableLineRanges.ContainsKey(currentLineNumber)
                  ? valuableLineRanges[currentLineNumber].StartOffset
                  : document.GetLineStartOffset(currentLineNumber);
              }
            }

            AddMarkerForStatementsOnSeveralLines(sortedLineNumbers.Last());
          },
          FuncCompleted = () =>
          {
            // Once the editor has closed, nothing is sent or recorded, and the update only signals
            // cancellation.
            if (!lifetime.IsAlive)
            {
              readActivityTaskCompletionSource.TrySetCanceled();
              return;
            }

            // Exceptions are logged here rather than thrown, so the completion below still runs
            // and the shared chain goes on.
            myLogger.Catch(() =>
            {
              var highlightersToRemove = new JetHashSet<IHighlighter>();

              highlightersToRemove.AddRange(statementsToRemoveBackgrounds.SelectMany(id =>
                validDocumentInfo.StatementBackgrounds[id]));
              highlightersToRemove.AddRange(statementsToRemoveLineMarkers.SelectMany(id =>
                validDocumentInfo.StatementLineMarkers[id]));

              // The added highlighters are every new background plus each new line marker; the
              // markers are the keys of lineMarkersToAdd.
              var highlightersToAdd = backgroundsToAdd.Values
                .Cast<IHighlighter>()
                .Concat(lineMarkersToAdd.Keys)
                .ToList();
              if (myLogger.IsTraceEnabled())
              {
                myLogger.Trace("Highlighters to add: {0}",
                  highlightersToAdd.Select(h => $"{h}").Join(", "));
                myLogger.Trace("Highlighters to remove: {0}",
                  highlightersToRemove.Select(h => $"{h}").Join(", "));
                myLogger.Trace("Highlighters to update: {0}",
                  highlightersToUpdate.Select(h => $"{h}").Join(", "));
              }

              // The contributor is told about the changes before the record is, so the record
              // keeps showing what was on screen until the send is done.
              SendHighlighters(markupModelContributor, highlightersToAdd, highlightersToRemove,
                highlightersToUpdate);

              // Removing before adding matters, because a rebuilt statement is in both sets.
              // Removing afterwards would erase its fresh backgrounds from the record.
              validDocumentInfo.RemoveBackgrounds(statementsToRemoveBackgrounds);
              validDocumentInfo.AddBackgrounds(backgroundsToAdd);

              // Removing also unlinks each statement from its markers' involved sets. The new
              // markers are then linked to all of their statements.
              validDocumentInfo.RemoveLineMarkers(statementsToRemoveLineMarkers);
              validDocumentInfo.AddLineMarkers(lineMarkersToAdd);
            });

            readActivityTaskCompletionSource.TrySetResult(Missing.Value);
          },
          FuncCancelled = () =>
          {
            // A cancelled run restarts at once unless the editor has closed, in which case the
            // update is cancelled.
            if (!lifetime.IsAlive)
              readActivityTaskCompletionSource.TrySetCanceled();
            else
              StartReadActivity();
          }
        };

        // An OperationCanceledException escaping DoStart leads to the 100 ms retry instead of an
        // immediate restart.
        try
        {
          activity.DoStart();
        }
        catch (OperationCanceledException)
        {
          PostponedStartReadActivity();
        }
      }
    }

    /// <summary>
    /// Returns the number and no-line-break range of each non-empty line, in document order. Blank
    /// lines are left out, so highlighters never start or end on them.
    /// </summary>
    private static List<LineInfo> GetLinesInfo(IDocument document)
    {
      var linesInfo = new List<LineInfo>();
      for (Int32<DocLine> i = Int32<DocLine>.O; i < document.GetLineCount(); i++)
      {
        var startOffset = document.GetLineStartOffset(i);
        var endOffset = document.GetLineEndOffsetNoLineBreak(i);
        if (startOffset != endOffset) // ignore empty lines
          linesInfo.Add(new LineInfo(i, new TextRange(startOffset, endOffset)));
      }

      return linesInfo;
    }

    /// <summary>
    /// Binary search over lines. A line ending at or before the offset counts as below it, a line
    /// starting before it counts as a match, and any other line counts as above. So a range ending
    /// exactly at a line's start does not reach that line.
    /// </summary>
    private static BinarySearchResult<LineInfo> FindLine(IList<LineInfo> linesInfo, int offset)
    {
      return linesInfo.BinarySearchEx(r =>
      {
        if (r.Range.EndOffset <= offset)
          return -1;
        if (r.Range.StartOffset < offset)
          return 0;
        return 1;
      });
    }

    /// <summary>
    /// Trims leading and trailing whitespace from a line's range. For "    x = 1;  " it moves the
    /// start by 4 and the end back by 2. The trailing count is skipped on an all-whitespace line,
    /// so the same characters are not counted twice, which would put the end before the start.
    /// </summary>
    private static TextRange GetValuableLineRange(LineInfo lineInfo, IDocument document)
    {
      var text = document.GetLineText(lineInfo.Number);
      int startingWhitespacesCount = 0;
      for (; startingWhitespacesCount < text.Length && char.IsWhiteSpace(text, startingWhitespacesCount);)
        ++startingWhitespacesCount;
      int trailingWhitespacesCount = 0;
      if (startingWhitespacesCount < text.Length)
        for (; trailingWhitespacesCount < text.Length &&
               char.IsWhiteSpace(text, text.Length - trailingWhitespacesCount - 1);)
          ++trailingWhitespacesCount;
      return new TextRange(lineInfo.Range.StartOffset + startingWhitespacesCount,
        lineInfo.Range.EndOffset - trailingWhitespacesCount);
    }

    /// <summary>
    /// Returns one part per spanned line. Inner lines contribute their whole trimmed range, while
    /// the first and last lines are clipped to the statement range. With trimmed lines [104,110),
    /// [114,120) and [124,135) and a statement range of [104,130), the parts are [104,110),
    /// [114,120) and [124,130). Parts that clipping leaves empty are dropped.
    /// </summary>
    private static IReadOnlyCollection<TextRange> GetValuableTextRangeParts(
      TextRange textRange, IReadOnlyList<LineInfo> linesInfo,
      int firstLineRangeIndex, int lastLineRangeIndex, IDictionary<Int32<DocLine>, TextRange> valuableLineRanges)
    {
      var valuableTextRangeParts = new List<TextRange>();
      for (var i = firstLineRangeIndex; i <= lastLineRangeIndex; ++i)
      {
        var valuableLineRange = valuableLineRanges[linesInfo[i].Number];
        if (valuableLineRange.IsEmpty)
          continue;
        if (i > firstLineRangeIndex && i < lastLineRangeIndex)
          valuableTextRangeParts.Add(valuableLineRange);
        else
        {
          var valuableStart =
            i == firstLineRangeIndex ? Math.Max(textRange.StartOffset, valuableLineRange.StartOffset) :
            valuableLineRange.StartOffset;
          var valuableEnd =
            i == lastLineRangeIndex ? Math.Min(textRange.EndOffset, valuableLineRange.EndOffset) :
            valuableLineRange.EndOffset;
          if (valuableStart < valuableEnd)
            valuableTextRangeParts.Add(new TextRange(valuableStart, valuableEnd));
        }
      }

      return valuableTextRangeParts;
    }

    /// <summary>
    /// Statements with a higher ZIndex get higher layers; ZIndex 2 gives layer 1012.
    /// </summary>
    private static int GetBackgroundHighlighterLayer(int statementZIndex)
    {
      const int background_highlighter_base_layer = 1010;
      return background_highlighter_base_layer + statementZIndex;
    }

    /// <summary>
    /// With test-result colouring on and unit-test details present, IsCovered is ignored. Zero
    /// tests means uncovered, any failed test means failed, and anything else means successful.
    /// </summary>
    private string GetBackgroundHighlighterAttributeId(IStatementCoverageDetails coverageDetails)
    {
      if (myConsiderTestResults.Value && coverageDetails is IUnitTestsCoverageDetails unitTestsCoverageDetails)
      {
        if (unitTestsCoverageDetails.TotalTestsCount == 0)
          return "velriRo Code Highlighter (Uncovered)";
        return unitTestsCoverageDetails.FailedTestsCount <= 0
          ? "velriRo Code Highlighter (Covered by Successful Tests)"
          : "velriRo Code Highlighter (Covered by Failed Tests)";
      }

      return coverageDetails.IsCovered
        ? "velriRo Code Highlighter (Covered)"
        : "velriRo Code Highlighter (Uncovered)";
    }

    /// <summary>
    /// Goes through the same setter as the refresh path, so new and refreshed backgrounds for equal
    /// coverage get the same attribute and layer.
    /// </summary>
    private RiderCoverageBackgroundHighlighter CreateBackgroundHighlighter(
      IDocument document, TextRange range, StatementCoverageInfo statementCoverageInfo)
    {
      var highlighter = new RiderCoverageBackgroundHighlighter(myHighlightingAttributeRegistry,
        range.CreateRangeMarkerWithMappingToDocument(document));
      SetBackgroundHighlightersProperties(new[] {highlighter}, statementCoverageInfo);
      return highlighter;
    }

    private void SetBackgroundHighlightersProperties(RiderCoverageBackgroundHighlighter[] highlighters,
      StatementCoverageInfo statementCoverageInfo)
    {
      string backgroundAttributeId = GetBackgroundHighlighterAttributeId(statementCoverageInfo.CoverageDetails);
      int backgroundLayer = GetBackgroundHighlighterLayer(statementCoverageInfo.StatementInfo.ZIndex);

      foreach (var highlighter in highlighters)
      {
        highlighter.AttributeId = backgroundAttributeId;
        highlighter.Layer = backgroundLayer;
      }
    }

    private RiderCoverageLineMarkerHighlighter CreateLineMarkerHighlighter(IDocument document,
      TextRange range, IReadOnlyCollection<StatementCoverageInfo> statementsCoverageInfo)
    {
      var highlighter = new RiderCoverageLineMarkerHighlighter(myHighlightingAttributeRegistry,
        range.CreateRangeMarkerWithMappingToDocument(document));
      SetLineMarkerHighlighterProperties(highlighter, statementsCoverageInfo);
      return highlighter;
    }

    /// <summary>
    /// When any statement has unit-test details, only those statements set the colour and fading.
    /// The smallest test count is used, so one untested statement makes the marker uncovered, while
    /// the largest failed and outdated counts are used. Otherwise one uncovered statement is
    /// enough: two covered and one uncovered give "Uncovered", with the tooltip built from 2 and 1.
    /// </summary>
    private void SetLineMarkerHighlighterProperties(RiderCoverageLineMarkerHighlighter highlighter,
      IReadOnlyCollection<StatementCoverageInfo> statementsCoverageInfo)
    {
      string? attributeId;
      RichTextBlock? richTextToolTip;
      bool faded;

      var unitTestsStatementsCoverageInfo =
        statementsCoverageInfo.SelectNotNull(info => info.TryCastCoverageDetails<IUnitTestsCoverageDetails>())
          .ToList();
      if (unitTestsStatementsCoverageInfo.Count > 0)
      {
        bool allStatementsAreValid =
          unitTestsStatementsCoverageInfo.All(info => info.StatementInfo.RangeStatus is StatementRangeStatus.Valid);
        bool anyStatementIsOutdated = unitTestsStatementsCoverageInfo.Any(statement => statement.CoverageDetails.Outdated);
        int testsCount = unitTestsStatementsCoverageInfo.Min(statement => statement.CoverageDetails.TotalTestsCount);
        int failedTestsCount = unitTestsStatementsCoverageInfo.Max(statement => statement.CoverageDetails.FailedTestsCount);
        int outdatedTestsCount = unitTestsStatementsCoverageInfo.Max(statement => statement.CoverageDetails.OutdatedTestsCount);

        if (testsCount == 0)
          attributeId = "velriRo Code Marker (Uncovered)";
        else if (myConsiderTestResults.Value)
          attributeId = failedTestsCount > 0
            ? "velriRo Code Marker (Covered by Failed Tests)"
            : "velriRo Code Marker (Covered by Successful Tests)";
        else
          attributeId = "velriRo Code Marker (Covered)";
        faded = !allStatementsAreValid || anyStatementIsOutdated ||
                (myConsiderTestResults.Value && outdatedTestsCount > 0);

        richTextToolTip =
          myUnitTestsCoverageMarkerTooltipBuilder.BuildTooltip(unitTestsStatementsCoverageInfo);
      }
      else
      {
        // An empty list, which the refresh path can pass when none of a marker's statements came
        // back with coverage, lands here. It gives "Covered", not faded, with zero counts.
        bool allStatementsAreValid = statementsCoverageInfo.All(info =>
          info.StatementInfo.RangeStatus is StatementRangeStatus.Valid);
        int notCoveredStatementsCount = statementsCoverageInfo.Count(info => !info.CoverageDetails.IsCovered);
        int coveredStatementsCount = statementsCoverageInfo.Count - notCoveredStatementsCount;

        attributeId = notCoveredStatementsCount > 0
          ? "velriRo Code Marker (Uncovered)"
          : "velriRo Code Marker (Covered)";
        faded = !allStatementsAreValid;
        
        richTextToolTip =
          mySimpleCoverageMarkerTooltipBuilder.BuildTooltip(coveredStatementsCount, notCoveredStatementsCount, allStatementsAreValid);
      }

      // A shape other than the square dot is used only when shaped markers are on, with one shape
      // for uncovered lines and another for failed-test lines.
      var shape = myUseShapedMarkers.Value
        ? attributeId switch
        {
          { } id when id is "velriRo Code Marker (Uncovered)" =>
            RdVelriRoLineMarkerShape.CHEVRON,
          { } id when id is "velriRo Code Marker (Covered by Failed Tests)" =>
            RdVelriRoLineMarkerShape.A_CIRCLE,
          _ => RdVelriRoLineMarkerShape.SQUARE_DOT
        }
        : RdVelriRoLineMarkerShape.SQUARE_DOT;

      highlighter.AttributeId = attributeId;
      highlighter.RichTextToolTip = richTextToolTip;
      highlighter.Faded = faded;
      highlighter.LineMarkerShape = shape;
      // Holds every statement's details, including those left out of the unit-test branch above.
      highlighter.StatementsCoverageDetails =
        statementsCoverageInfo.Select(info => info.CoverageDetails).ToList();
    }

    /// <summary>
    /// Sends everything in one call below the limit. At or above it, each kind gets its own chunk
    /// size. For example, 300 added, 100 removed and 0 updated give sizes of 150 and 50, so two
    /// calls are made, each with 150 added, 50 removed and null updated.
    /// </summary>
    private static void SendHighlighters(RiderMarkupModelContributor markupModelContributor,
      IReadOnlyCollection<IHighlighter> added, IReadOnlyCollection<IHighlighter> removed,
      IReadOnlyCollection<IHighlighter> updated)
    {
      var highlightersCount = added.Count + removed.Count + updated.Count;

      List<List<IHighlighter>> GetChunks(IReadOnlyCollection<IHighlighter> collection)
      {
        var chunkSize = (int) ((float) collection.Count / highlightersCount * SendHighlightersLimit);
        if (chunkSize == 0)
          return new List<List<IHighlighter>>();
        return chunkSize < collection.Count
          ? collection.SplitByLimit(chunkSize)
          : new List<List<IHighlighter>> {collection.AsList()};
      }

      if (highlightersCount == 0)
        return;
      if (highlightersCount < SendHighlightersLimit)
        markupModelContributor.OnHighlighterChanged(added.AsCollection(),
          removed.AsCollection(), updated.AsCollection());
      else
      {
        var chunks1 = GetChunks(added);
        var chunks2 = GetChunks(removed);
        var chunks3 = GetChunks(updated);
        for (var i = 0; i < Math.Max(Math.Max(chunks1.Count, chunks2.Count), chunks3.Count); i++)
        {
          var addedChunk = i < chunks1.Count ? chunks1[i] : null;
          var removedChunk = i < chunks2.Count ? chunks2[i] : null;
          var updatedChunk = i < chunks3.Count ? chunks3[i] : null;
          markupModelContributor.OnHighlighterChanged(addedChunk, removedChunk, updatedChunk);
        }
      }
    }

    /// <summary>
    /// The number and no-line-break offset range of one non-empty document line.
    /// </summary>
    private readonly struct LineInfo
    {
      public LineInfo(Int32<DocLine> number, TextRange range)
      {
        Number = number;
        Range = range;
      }

      public Int32<DocLine> Number { get; }
      public TextRange Range { get; }
    }

    /// <summary>
    /// Records which statement owns which backgrounds and markers, plus the reverse link from each
    /// marker to its involved statements. AddLineMarkers and RemoveLineMarkers keep the two marker
    /// maps consistent, so that s is involved in m exactly when m is listed under s.
    /// </summary>
    private class DocumentHighlightersInfo
    {
      private readonly OneToSetMap<IHighlighter, StatementId> myLineMarkerToInvolvedStatements = new OneToSetMap<IHighlighter, StatementId>();

      public OneToSetMap<StatementId, RiderCoverageBackgroundHighlighter> StatementBackgrounds { get; } = new OneToSetMap<StatementId, RiderCoverageBackgroundHighlighter>();
      public OneToSetMap<StatementId, RiderCoverageLineMarkerHighlighter> StatementLineMarkers { get; } = new OneToSetMap<StatementId, RiderCoverageLineMarkerHighlighter>();

      public void AddBackgrounds(OneToListMap<StatementId, RiderCoverageBackgroundHighlighter> backgrounds)
      {
        foreach (var id in backgrounds.Keys)
        {
          StatementBackgrounds.AddRange(id, backgrounds[id]);
        }
      }

      public void AddLineMarkers(OneToListMap<RiderCoverageLineMarkerHighlighter, StatementId> lineMarkers)
      {
        foreach (var (lineMarker, involvedIds) in lineMarkers)
        {
          myLineMarkerToInvolvedStatements.AddRange(lineMarker, involvedIds);

          foreach (var id in involvedIds)
            StatementLineMarkers.Add(id, lineMarker);
        }
      }

      public void RemoveBackgrounds(IEnumerable<StatementId> statementIds)
      {
        foreach (var id in statementIds)
          StatementBackgrounds.RemoveKey(id);
      }

      /// <summary>
      /// Unlinks only the given statements, so a marker shared with other statements stays listed
      /// under them. That is why removals are widened beforehand to all statements sharing markers.
      /// </summary>
      public void RemoveLineMarkers(IEnumerable<StatementId> statementIds)
      {
        foreach (var id in statementIds)
        {
          var involvedLineMarkers = StatementLineMarkers[id];
          StatementLineMarkers.RemoveKey(id);
          foreach (var lineMarker in involvedLineMarkers)
            myLineMarkerToInvolvedStatements.Remove(lineMarker, id);
        }
      }

      /// <summary>
      /// Returns the given statement plus every statement reachable through chains of shared line
      /// markers.
      /// </summary>
      public IEnumerable<StatementId> GetStatementsWithCommonLineMarkers(StatementId statementId)
      {
        var result = new JetHashSet<StatementId> {statementId};
        CollectStatementsWithCommonLineMarkersRec(statementId, result);
        return result;
      }

      public IEnumerable<StatementId> GetInvolvedStatements(IHighlighter lineMarker)
      {
        return myLineMarkerToInvolvedStatements[lineMarker];
      }

      /// <summary>
      /// Walks the statement and marker links depth-first. Adding to result before recursing stops
      /// the walk from looping on statements it has already reached.
      /// </summary>
      private void CollectStatementsWithCommonLineMarkersRec(StatementId statementId, ISet<StatementId> result)
      {
        foreach (var lineMarker in StatementLineMarkers[statementId])
        foreach (var involvedStatement in myLineMarkerToInvolvedStatements[lineMarker])
          if (result.Add(involvedStatement))
            CollectStatementsWithCommonLineMarkersRec(involvedStatement, result);
      }
    }
  }
}
