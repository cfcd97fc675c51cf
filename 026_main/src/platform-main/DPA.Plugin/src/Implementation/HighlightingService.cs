/*
 * Keeps DPA issue highlighters in editor documents in step with the sequence points that have
 * issues. A text control becoming visible triggers a full reset of highlighters for its document,
 * plus a callback that saves edited ranges when the control closes. Additions to and removals from
 * the aggregator's sequence point map add or remove highlighters in every visible document. Markup
 * changes are queued to an actor on the guarded main thread scheduler. Each highlighter carries a
 * SequencePointsHighlighting listing the points it covers; overlapping highlighters are merged,
 * and ranges saved in ModifiedRangeStorage stand in for original coordinates once the file text
 * has changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DPA.Plugin.Dal.Storage.Impl;
using DPA.Plugin.Implementation.Highlightings;
using DPA.Plugin.Interfaces.Services;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using DPA.Plugin.PsiComponents;
using JetBrains.Application.Threading;
using JetBrains.Collections;
using JetBrains.Collections.Viewable;
using JetBrains.Common.Ide.Core.DocumentsMarkup;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers;
using JetBrains.DocumentModel;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.ExternalSources.ILViewer.RangeTree;
using JetBrains.TextControl;
using JetBrains.TextControl.DocumentMarkup;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;
using JetBrains.Util.Logging;

namespace DPA.Plugin.Implementation
{
  public class HighlightingService
  {
    /// <summary>
    /// Key attached to every highlighter created here; lookups, overlap checks and removals all
    /// filter on it to leave other markup alone.
    /// </summary>
    public const string DpaHighlightingKey = "DpaHighlighting";

    private readonly IShellLocks myLocks;
    private readonly IDocumentMarkupManager myDocumentMarkupManager;
    private readonly IDocumentChecksumsCache myChecksumsCache;
    private readonly PdbFileNameToSolutionFile myPathResolverCache;
    private readonly ModifiedRangeStorage myModifiedRangeStorage;
    private readonly HighlightingTooltipProvider myHighlightingTooltipProvider;
    /// <summary>
    /// These two delegates are handed to every SequencePointsHighlighting, so each highlight can
    /// trigger reanalysis or apply a filter of related issues.
    /// </summary>
    private readonly Action myReanalyzeAction;
    private readonly Action<IEnumerable<SequencePointId>> myFindRelatedIssues;
    private readonly SuppressActionsGenerator mySuppressActionsGenerator;
    private readonly ILogger myLogger = Logger.GetLogger<HighlightingService>();

    public HighlightingService(Lifetime lifetime, IShellLocks locks, IDocumentMarkupManager documentMarkupManager,
                               ITextControlManager textControlManager, ICodebaseFilterService codebaseFilterService,
                               SequencePointAggregator sequencePointAggregator,
                               IDocumentChecksumsCache checksumsCache,
                               PdbFileNameToSolutionFile pathResolverCache,
                               ModifiedRangeStorage modifiedRangeStorage,
                               FilterBySequencePoint filterBySequencePoint,
                               HighlightingTooltipProvider highlightingTooltipProvider,
                               SuppressActionsGenerator suppressActionsGenerator,
                               ISolution solution)
    {
      myLocks = locks;
      myDocumentMarkupManager = documentMarkupManager;
      myChecksumsCache = checksumsCache;
      myPathResolverCache = pathResolverCache;
      myModifiedRangeStorage = modifiedRangeStorage;
      myHighlightingTooltipProvider = highlightingTooltipProvider;
      mySuppressActionsGenerator = suppressActionsGenerator;

      myReanalyzeAction = codebaseFilterService.Reanalyze;
      myFindRelatedIssues = filterBySequencePoint.Apply;

      // Actions sent here run through the guarded main thread scheduler, which markup changes
      // need; the actor is bound to the solution's lifetime, not to the service's.
      var uiActor =
        new Actor<Action>("HighlightingService.UpdateUI", solution.GetLifetime(), action => action(),
                          locks.Tasks.GuardedMainThreadScheduler);

      textControlManager.VisibleTextControls.AddRemove.Advise(lifetime, args =>
      {
        myLogger.Trace("Advise {0}, Ack {1}, TextControl.Document: {2}",
                      args.Action, args.IsAcknowledging, args.Value.Document.GetShortDocumentMoniker());

        // Only added controls are handled here; a closing control is handled by the termination
        // callback registered in ScheduleRangesUpdateAfterClose.
        if (!args.IsAdding)
          return;

        using (myLogger.PerformanceCookie("DPA-Highlighting-TextControls-Update"))
        {
          var textControl = args.Value;
          var document = textControl.Document;
          // The keys are copied now because the reset runs later on the UI thread, while the map
          // can keep changing.
          var sequencePoints = sequencePointAggregator.SequencePointToIssues.Keys.ToArray();
          var sequencePointsInDocument = SequencePointsInDocument(sequencePoints, document);
          uiActor.SendAsync(() => ResetHighlighters(document, sequencePointsInDocument));
          // Registered for every added control, so modified ranges are saved whenever that editor
          // closes.
          ScheduleRangesUpdateAfterClose(textControl);
        }
      });

      sequencePointAggregator.SequencePointToIssues.AddRemove.Advise(lifetime, args =>
      {
        myLogger.Trace("Advise {0}, Ack {1}, SP.Id: {2}",
                      args.Action, args.IsAcknowledging, args.Value.Key.Id);

        // Among add notifications only the non-acknowledging one is handled; remove notifications
        // pass in both phases, and a repeated removal finds nothing left to remove.
        if (args.IsAdding && args.IsAcknowledging)
          return;

        var sequencePointToIssue = args.Value;
        // A one-element array lets the same per-document filtering serve a single point.
        var sequencePoints = new[] {sequencePointToIssue.Key};

        switch (args.Action)
        {
          case AddRemove.Add:
            // Every visible control is tried; a control showing another file gets an empty
            // sequence, and AddHighlighters then returns without touching markup.
            foreach (var textControl in textControlManager.VisibleTextControls)
            {
              var document = textControl.Document;
              var sequencePointsInDocument = SequencePointsInDocument(sequencePoints, document);
              uiActor.SendAsync(() => AddHighlighters(document, sequencePointsInDocument));
            }

            break;

          case AddRemove.Remove:
            foreach (var textControl in textControlManager.VisibleTextControls)
            {
              var document = textControl.Document;
              var sequencePointsInDocument = SequencePointsInDocument(sequencePoints, document);
              uiActor.SendAsync(() => RemoveHighlighting(document, sequencePointsInDocument));
            }

            break;
          default:
            throw new ArgumentOutOfRangeException();
        }
      });
    }

    /// <summary>
    /// When the editor's lifetime ends, each sequence point covered by a DPA highlighter in its
    /// document gets its saved range updated or cleared, under a read lock.
    /// </summary>
    private void ScheduleRangesUpdateAfterClose(ITextControl textControl)
    {
      textControl.Lifetime.OnTermination(() =>
      {
        using (myLogger.PerformanceCookie("DPA-Saving-Modified-Ranges"))
        using (myLocks.UsingReadLock())
        {
          var markupModel = myDocumentMarkupManager.GetMarkupModel(textControl.Document);
          foreach (var highlighter in markupModel.GetHighlightersEnumerable(DpaHighlightingKey))
          {
            var userData = (SequencePointsHighlighting) highlighter.UserData;
            foreach (var spInfo in userData.SequencePoints)
            {
              UpdateModifiedRangeIfNecessary(spInfo, textControl.Document);
            }
          }
        }
      });
    }

    /// <summary>
    /// The document checksum is computed with the same algorithm as the point's initial checksum.
    /// If they match, the original coordinates still hold and any saved range is dropped; otherwise
    /// the marker's current range, its start coordinates and the current checksum are stored for
    /// AddHighlighters to restore later.
    /// </summary>
    private void UpdateModifiedRangeIfNecessary(SequencePointInfo spInfo, IDocument document)
    {
      var currentChecksum = myChecksumsCache.GetOrCalculateChecksum(document, spInfo.InitialChecksum.AlgorithmId);
      if (ArrayUtil.Equals(spInfo.InitialChecksum.Value, currentChecksum))
      {
        myModifiedRangeStorage.Remove(spInfo.SequencePoint.Id);
        return;
      }
      
      // The marker has followed edits since it was created, so this range reflects where the code
      // is now, not where the PDB put it.
      var textRange = spInfo.Marker.Range;
      myLogger.Trace("SP.Id {0} saving modified range {1}", spInfo.SequencePoint.Id, textRange);
      var documentCoords = document.GetCoordsByOffset(textRange.StartOffset);
      myModifiedRangeStorage.CreateOrUpdate(spInfo.SequencePoint.Id, textRange, documentCoords, currentChecksum);
    }

    /// <summary>
    /// Yields the points whose PDB document URL resolves to this document's path; documents without
    /// a path or whose extension is not "cs" yield nothing. The Where is lazy, so resolution
    /// happens when the caller enumerates it, on the UI thread when the result is passed to a
    /// queued action.
    /// </summary>
    private IEnumerable<SequencePoint> SequencePointsInDocument(
      SequencePoint[] sequencePoints, IDocument document)
    {
      var documentPath = document.TryGetFilePath();
      if (documentPath.IsEmpty || documentPath.ExtensionNoDot != "cs")
        return Enumerable.Empty<SequencePoint>();
      
      return sequencePoints.Where(sp =>
      {
        var solutionFilePath = myPathResolverCache.Resolve(sp.Document.Url);
        return !solutionFilePath.IsEmpty && solutionFilePath.Equals(documentPath);
      });
    }

    /// <summary>
    /// Existing highlighters first lose every point not in the new set, and highlighters left empty
    /// are deleted; the new set is then added using the same id-to-highlighter map, so points still
    /// highlighted are skipped.
    /// </summary>
    private void ResetHighlighters(IDocument document, IEnumerable<SequencePoint> sequencePoints)
    {
      myLocks.IsOnMainThreadGuarded();

      var markup = myDocumentMarkupManager.GetMarkupModel(document);
      var highlighters = GetCurrentHighlighters(markup); // SP -> IHighlighter
      // Materialized once, because the ids are taken here and the points are enumerated again by
      // AddHighlighters.
      var sequencePointsArr = sequencePoints as SequencePoint[] ?? sequencePoints.ToArray();
      var idsToHighlight = sequencePointsArr.Select(sp => sp.Id).AsSet();
      foreach (var (_, highlighter) in highlighters)
      {
        // Destroy existing highlighters, which overlaps SPs from filter, 
        // because one big highlighter can overlap multiple SPs
        RemoveHighlightedSequencePoints(markup, document, highlighter, id => !idsToHighlight.Contains(id));
      }

      // And then add new ones
      AddHighlighters(document, sequencePointsArr, highlighters);
    }

    /// <summary>
    /// For each point a range is chosen: exact PDB coordinates when the document checksum equals
    /// the point's, otherwise a saved modified range whose checksum equals the current one,
    /// otherwise none and the point gets no highlighter. A valid highlighter already covering the
    /// point is left alone.
    /// </summary>
    private void AddHighlighters(IDocument document, IEnumerable<SequencePoint> sequencePoints,
                                Dictionary<SequencePointId, IHighlighter> cachedHighlighters = null)
    {
      myLocks.IsOnMainThreadGuarded();
      // This enumerates the lazy filter; with no matching points the markup is not fetched.
      if (!sequencePoints.Any())
        return;

      using (myLogger.PerformanceCookie("DPA-Adding-Highlighters"))
      {
        var markup = myDocumentMarkupManager.GetMarkupModel(document);
        // A map passed in from ResetHighlighters saves a second scan; it is not updated as this
        // loop adds highlighters.
        var highlighters = cachedHighlighters ?? GetCurrentHighlighters(markup);
        var processedCount = 0;
        foreach (var sequencePoint in sequencePoints)
        {
          processedCount++;
          // Skip already highlighted SP
          if (highlighters.TryGetValue(sequencePoint.Id, out var currentHighlighter))
          {
            var currentHighlighterRange = currentHighlighter.Range;
            var isHighlighterRangeValid = currentHighlighter.IsValid;
            myLogger.Trace("SP.Id {0} existing highlighter range: {1}, isValid: {2}", 
                          sequencePoint.Id, currentHighlighterRange, isHighlighterRangeValid);
            // Currently it should not happen, because we delete existing range markers only if it overlaps new SP
            if (isHighlighterRangeValid)
              continue;
            
            // An invalid highlighter for this id is dropped so a fresh one can be created below.
            markup.RemoveHighlighter(currentHighlighter);
          }

          // Staying invalid means no highlighter is added for this point.
          var highlightingRangeToUse = TextRange.InvalidRange;
          var currentChecksum = myChecksumsCache.GetOrCalculateChecksum(document, sequencePoint.Document.ChecksumAlgorithmId);
          // check if document is changed
          if (ArrayUtil.Equals(sequencePoint.Document.Checksum, currentChecksum))
          {
            highlightingRangeToUse = document.TextRangeFromSequencePointCoords(
              (Int32<DocLine>) sequencePoint.DocumentPosition.StartLine,
              (Int32<DocColumn>) sequencePoint.DocumentPosition.StartColumn,
              (Int32<DocLine>) sequencePoint.DocumentPosition.EndLine,
              (Int32<DocColumn>) sequencePoint.DocumentPosition.EndColumn);
            myLogger.Trace("SP.Id {0} creating text range from sequence point", sequencePoint.Id);
          }
          else if (myModifiedRangeStorage.TryGetValue(sequencePoint.Id, out var foundRange))
          {
            myLogger.Trace("SP.Id {0} checking modified text range {1}", sequencePoint.Id, foundRange.Range);
            // The saved range is trusted only if the text hashes the same as when it was saved,
            // for example a file edited, closed and reopened without further changes.
            if (ArrayUtil.Equals(foundRange.DocumentChecksum, currentChecksum))
            {
              highlightingRangeToUse = foundRange.Range;
              myLogger.Trace("SP.Id {0} successfully restored modified range {1}", sequencePoint.Id, highlightingRangeToUse);
            }
            else
            {
              myLogger.Trace("SP.Id {0} modified range not restored because of checksum mismatch", sequencePoint.Id);
            }
          }
          else
          {
            myLogger.Trace("SP.Id {0} initial checksum mismatch and no saved modified text range", 
                          sequencePoint.Id);
          }

          if (highlightingRangeToUse.IsValid)
          {
            // The point's original checksum is kept in the info, for
            // UpdateModifiedRangeIfNecessary to compare against when the editor closes or the
            // point is removed.
            var spChecksum = new DocumentChecksumPair(sequencePoint.Document.ChecksumAlgorithmId, 
                                                      sequencePoint.Document.Checksum);
  
            var rangeMarker = CreateNonGreedyRangeMarker(document, highlightingRangeToUse);
            // If checksum is same as in SP => we know precise Range
            // We are collecting multiple SP in one highlighter 
            // And if original Range of sequence point is the same then no need to update it again
            var sequencePointInfo = new SequencePointInfo(sequencePoint, spChecksum, rangeMarker);
            myLogger.Trace("SP.Id {0} adding highlighter {1}", sequencePoint.Id, highlightingRangeToUse);
            // Adding new highlighter
            var addedHighlighter = currentHighlighter = AddHighlighter(markup, highlightingRangeToUse, rangeMarker, 
                                                                       new List<SequencePointInfo>(1) {sequencePointInfo});
            // Finding overlapping highlighters
            IHighlighter[] overlaps;
            // Each pass merges the first overlap: if the current highlighter lies inside it, the
            // overlap is kept and takes over the points; otherwise the current one is kept. The
            // other is removed, and the kept range is not changed. E.g. new 10-20 with overlaps A
            // 5-25 and B 18-30, A first: A is kept; with two overlaps found the loop repeats from
            // A, B is absorbed, and with one overlap it stops.
            do
            {
              overlaps = markup.GetHighlightersOver(addedHighlighter.Range)
                               .Where(h => h.Key == DpaHighlightingKey && h != addedHighlighter).ToArray();
              var overlapsCount = overlaps.Length;
              if (overlapsCount == 0)
                break;

              // Guarded because the trace reads document text for every overlap.
              if (myLogger.IsTraceEnabled())
              {
                myLogger.Trace("Merging overlap, Count: {0},", overlapsCount);
                myLogger.Trace(" in {0}:line {1} column {2},", 
                              sequencePoint.Document.Url, 
                              sequencePoint.DocumentPosition.StartLine, 
                              sequencePoint.DocumentPosition.StartColumn);
                foreach (var overlap in overlaps)
                {
                  myLogger.Trace(" `{0}` ", overlap.Document.GetText(overlap.Range));
                }
              }

              // Merging highlighers
              var overlap1 = overlaps[0];
              SequencePointsHighlighting dataToExpand, dataToRemove;
              IHighlighter saveHighlighter, removeHighlighter;
              if (addedHighlighter.Range.ContainedIn(overlap1.Range))
              {
                saveHighlighter = overlap1;
                removeHighlighter = addedHighlighter;
                dataToExpand = (SequencePointsHighlighting) overlap1.UserData;
                dataToRemove = (SequencePointsHighlighting) addedHighlighter.UserData;
              }
              else
              {
                saveHighlighter = addedHighlighter;
                removeHighlighter = overlap1;
                dataToExpand = (SequencePointsHighlighting) addedHighlighter.UserData;
                dataToRemove = (SequencePointsHighlighting) overlap1.UserData;
              }

              // Merging sequence points from removed highlighter into one we are going to save
              dataToExpand.SequencePoints.AddRange(dataToRemove.SequencePoints);
              // And delete like we did never existed
              markup.RemoveHighlighter(removeHighlighter);
              // Ensure that we will not lose reference to our new overlapping highlighter
              addedHighlighter = saveHighlighter;
            } while (overlaps.Length > 1); // check possible more overlaps
          }
        }
        myLogger.Trace("Sequence points processed: {0}, in document: {1}", 
                       processedCount, document.GetShortDocumentMoniker());
      }
    }

    /// <summary>
    /// Maps each covered point id to its highlighter; Dictionary.Add throws if one id sits in two
    /// highlighters, so merging and removal must keep each id in at most one.
    /// </summary>
    private static Dictionary<SequencePointId, IHighlighter> GetCurrentHighlighters(IDocumentMarkup markup)
    {
      var currentHighlighters = new Dictionary<SequencePointId, IHighlighter>();
      var highlighters = markup.GetHighlightersEnumerable(DpaHighlightingKey);
      foreach (var highlighter in highlighters)
      {
        var dpaHighlighting = (SequencePointsHighlighting) highlighter.UserData;
        foreach (var sp in dpaHighlighting.SequencePoints)
        {
          currentHighlighters.Add(sp.SequencePoint.Id, highlighter);
        }
      }

      return currentHighlighters;
    }

    /// <summary>
    /// The highlighter is registered under the DPA key over the exact range at layer 4000 with the
    /// tooltip provider; the list passed in becomes the highlighting's point list, later grown by
    /// merges and shrunk by removals.
    /// </summary>
    private IHighlighter AddHighlighter(IDocumentMarkup markup, TextRange textRange, IRangeMarker rangeMarker,
                                        List<SequencePointInfo> sequencePoints)
    {
      var highlighter = markup.AddHighlighterRegistered(
        DpaHighlightingKey,
        textRange,
        AreaType.EXACT_RANGE, // which text area it is applied to
        4000, // OnTop,
        "Dynamic Program Analysis Highlighter (Issue frame)", // help text
        null, // attributes (color, for example),
        myHighlightingTooltipProvider, // info (which window will be shown on Ctrl+F1)
        null, // intra text adornment provider
        new UserDataWrapper());

      highlighter.UserData = new SequencePointsHighlighting(sequencePoints, rangeMarker, 
                                                            myReanalyzeAction, myFindRelatedIssues, 
                                                            mySuppressActionsGenerator);

      return highlighter;
    }

    /// <summary>
    /// With every greedy flag off, text typed at either edge stays outside the marker, so it keeps
    /// following only the original code span as the file is edited.
    /// </summary>
    private static IRangeMarker CreateNonGreedyRangeMarker(IDocument document, TextRange textRange)
    {
      var foundRangeMarker = textRange.CreateRangeMarker(document);

      // If this value is true, then when the user enters a new text right behind
      // the end of our range, our range will be expanded to includes the typed text.
      // If this value is false, our range will be extended only if the user enters
      // a text right after the start of the range.
      foundRangeMarker.IsGreedyToLeft = false;

      // If this value is true, when the user enters some text at the start of our range,
      // our range will be expanded to include the typed text. If value is false, our
      // range will be extended only if the user enters a text right before the start
      // of the range.
      foundRangeMarker.IsGreedyToRight = false;

      // Safety measure. Clears "greedy to both sides" flag that will make typed text to be
      // attached to left or right side.
      foundRangeMarker.ReallyGreedy = false;
      return foundRangeMarker;
    }

    /// <summary>
    /// Removes the given ids from every DPA highlighter in the document, deleting highlighters that
    /// end up empty.
    /// </summary>
    private void RemoveHighlighting(IDocument document, IEnumerable<SequencePoint> sequencePoints)
    {
      myLocks.IsOnMainThreadGuarded();
      myLocks.IsReadAccessAllowed();
      var markup = myDocumentMarkupManager.GetMarkupModel(document);

      var idsToRemove = sequencePoints.ToJetHashSet(sp => sp.Id);

      // Copied first because highlighters are removed from the markup while this loop runs.
      var highlighters = markup.GetHighlightersEnumerable(DpaHighlightingKey).ToArray();
      foreach (var highlighter in highlighters)
      {
        RemoveHighlightedSequencePoints(markup, document, highlighter, 
          id => idsToRemove.Contains(id));
      }
    }

    /// <summary>
    /// Walks the list backwards so RemoveAt does not shift entries not yet visited; for each
    /// removed point the saved range is updated first, so a point added back later can be placed at
    /// its edited position.
    /// </summary>
    private void RemoveHighlightedSequencePoints(
      IDocumentMarkup markup, IDocument document, IHighlighter highlighter,
      Func<SequencePointId, bool> removeIf)
    {
      var userData = (SequencePointsHighlighting) highlighter.UserData; 

      var sequencePointInfos = userData.SequencePoints;
      var removedSequencePointsCount = 0;
      for (var i = sequencePointInfos.Count - 1; i >= 0; i--)
      {
        var sequencePointInfo = sequencePointInfos[i];
        if (removeIf(sequencePointInfo.SequencePoint.Id))
        {
          removedSequencePointsCount++;
          myLogger.Trace("Removing sequence point ({0}) from highlighter {1}", 
                        sequencePointInfo, highlighter.Range);
          UpdateModifiedRangeIfNecessary(sequencePointInfo, document);
          sequencePointInfos.RemoveAt(i);
        }
      }

      // remove highlighter with all sequence points if we removed them all
      if (sequencePointInfos.Count == 0)
      {
        myLogger.Trace("Removing highlighter {0}", highlighter.Range);
        markup.RemoveHighlighter(highlighter);
      }

      if (removedSequencePointsCount > 0)
        myLogger.Trace($"{nameof(RemoveHighlightedSequencePoints)} removed " + 
                       $"{removedSequencePointsCount} points from document: {document.GetShortDocumentMoniker()}");
    }
  }
}
