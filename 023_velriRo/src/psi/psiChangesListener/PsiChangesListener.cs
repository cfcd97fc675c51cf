/*
 * Keeps, for each open document, text ranges of member declarations paired with SourceCodeInfo,
 * and on each edit tells subscribers which members the edit touched. Listening turns on only after
 * solution load and idle caches, and only while at least one subscriber is registered through
 * Advice. Turning it off drops any pending commit request and clears all state. OnChange shifts or
 * extends the cached ranges at once and marks the document dirty. The async commit service then
 * runs the action from BeforeCommit, which rebuilds ranges from PSI for dirty documents in an
 * interruptible read activity. Opened text controls and project context changes also queue
 * documents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.changes;
using JetBrains.Application.Progress;
using JetBrains.Application.Threading;
using JetBrains.Collections;
using JetBrains.DataFlow;
using JetBrains.velriRo.Ide.Core.SourceCodeMapping.Model.Psi;
using JetBrains.velriRo.Ide.Core.UnitTesting;
using JetBrains.velriRo.Workspace.Contract.SourceCodeMapping;
using JetBrains.DocumentManagers;
using JetBrains.DocumentManagers.impl;
using JetBrains.DocumentModel;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Interfaces;
using JetBrains.ProjectModel.Search;
using JetBrains.ProjectModel.Tasks;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.Files;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.TextControl;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.PsiBasedAffectedTestsDetection
{
  [SolutionComponent]
  public partial class PsiChangesListener : IAsyncCommitClient, IPsiChangesNotifier
  {
    private readonly Lifetime myLifetime;
    private readonly ILogger myLogger;
    private readonly ISolution mySolution;
    private readonly AsyncCommitService myCommitService;
    private readonly IPsiServices myPsiServices;
    private readonly DocumentManager myDocumentManager;
    private readonly IShellLocks myShellLocks;
    private readonly ICollectionEvents<Action<PsiChange>> myNotificationListeners;

    /// <summary>
    /// A document with no entry here is ignored by OnChange, so it raises no notifications until a
    /// rebuild adds it.
    /// </summary>
    private readonly IDictionary<IDocument, IEnumerable<Pair<TextRange, SourceCodeInfo>>> myRangesSourceCodeInfo =
      new Dictionary<IDocument, IEnumerable<Pair<TextRange, SourceCodeInfo>>>();

    /// <summary>
    /// Documents whose cached ranges must be rebuilt at the next commit; an entry present in both
    /// maps means the cached ranges may be stale.
    /// </summary>
    private readonly JetHashSet<IDocument> myDirtyDocuments = new JetHashSet<IDocument>();

    public PsiChangesListener(
      Lifetime lifetime, ILogger logger, ISolution solution, AsyncCommitService commitService,
      IPsiServices psiServices, ITextControlManager textControlManager, ChangeManager changeManager,
      DocumentManager documentManager, ProjectContext projectContext,
      ISolutionLoadTasksScheduler solutionLoadTasksScheduler, IShellLocks shellLocks,
      IBackendProjectModelLocator projectModelLocator)
    {
      myLifetime = lifetime;
      myLogger = logger;
      mySolution = solution;
      myCommitService = commitService;
      myPsiServices = psiServices;
      myDocumentManager = documentManager;
      myShellLocks = shellLocks;
      myNotificationListeners =
        new CollectionEvents<Action<PsiChange>>(lifetime, "PsiChangesListener.NotificationListeners");

      // Driven by whether any listener is registered (see the FlowInto call); everything
      // subscribed below lives only while it is true.
      var listenToChanges = new Property<bool>(lifetime, "PsiChangesListener.ListenToChanges");

      listenToChanges.WhenTrue(lifetime, valueLifetime =>
      {
        // When listening stops, pending work is dropped and cached ranges are forgotten, so a
        // later restart rebuilds from scratch.
        valueLifetime.OnTermination(() =>
        {
          if (myDirtyDocuments.AnyItem())
          {
            myCommitService.DropRequest(this);

            myDirtyDocuments.Clear();
          }

          myRangesSourceCodeInfo.Clear();
        });

        textControlManager.TextControls.AddRemove.Advise_Add(
          valueLifetime, args => { OnTextControlOpened(args.Value); });
        textControlManager.TextControls.AddRemove.Advise_Remove(
          valueLifetime, args => { OnTextControlClosed(args.Value); });

        // For the project of the new context, documents that already have ranges and are not yet
        // dirty are queued again; a commit is requested outside the read lock and only if at least
        // one was added.
        projectContext.ContextChanged.Advise(valueLifetime, projectSearchDescriptor =>
        {
          var needReanalysisUnsavedFile = false;

          using (myShellLocks.UsingReadLock())
          {
            if (projectModelLocator.TryFindProject(projectSearchDescriptor) is { } project)
            {
              foreach (var projectFile in project.GetAllProjectFiles())
              {
                var document = myDocumentManager.TryGetDocument(projectFile);
                if (document != null)
                {
                  if (myRangesSourceCodeInfo.ContainsKey(document) && !myDirtyDocuments.Contains(document))
                  {
                    needReanalysisUnsavedFile = true;
                    myDirtyDocuments.Add(document);
                  }
                }
              }
            }
          }

          if (needReanalysisUnsavedFile)
          {
            myCommitService.RequestCommit(this);
          }
        });

        changeManager.Changed2.Advise(valueLifetime, OnChange);
        
        // Documents already shown in text controls when listening turns on are queued together
        // with a single commit request.
        if (textControlManager.TextControls.AnyItem())
        {
          myDirtyDocuments.AddRange(textControlManager.TextControls.Select(tc => tc.Document));

          myCommitService.RequestCommit(this);
        }
      });

      solutionLoadTasksScheduler.EnqueueTask(
        new SolutionLoadTask(
          "PsiChangesListener.SolutionLoadTask.AfterDone", SolutionLoadTaskKinds.AfterDone,
          () =>
          {
            // Listening is decided only once solution load is done and caches are idle, on the
            // shell's queue.
            myPsiServices.CachesState.IsIdle.WhenTrueOnce(
              lifetime, () =>
              {
                myShellLocks.ExecuteOrQueueEx(
                  lifetime, "PsiChangesListener.Initialize",
                  () =>
                  {
                    // True while at least one handler is registered.
                    var isListenNeeded = myNotificationListeners.CreateIsNotEmpty(lifetime);

                    isListenNeeded.FlowInto(lifetime, listenToChanges);
                  });
              });
          }));
    }

    private void OnChange(ChangeEventArgs args)
    {
      // Only project-file document changes are handled; other change kinds are ignored.
      var documentChange = args.ChangeMap.GetChange<ProjectFileDocumentChange>(myDocumentManager.ChangeProvider);
      if (documentChange == null)
      {
        return;
      }

      // Returning here also skips marking the document dirty, so no commit is requested for
      // documents without cached ranges.
      if (!myRangesSourceCodeInfo.TryGetValue(documentChange.Document, out var rangesSourceCodeInfo))
      {
        return;
      }

      var (changeStart, changeEnd) = documentChange.OldExtent;

      var newRangeInfo = new List<Pair<TextRange, SourceCodeInfo>>();
      var changedCodeInfo = new List<SourceCodeInfo>();
      Pair<TextRange, SourceCodeInfo>? extendedRangeInfo = null;

      foreach (var rangeInfo in rangesSourceCodeInfo)
      {
        var range = rangeInfo.First;
        var sourceCodeInfo = rangeInfo.Second;
        var newRange = range;
        // For example, replacing 3 characters with 5 gives +2, and deleting 4 gives -4.
        var textLenDiff = documentChange.NewLength - documentChange.OldLength;

        // With range [10,20): an edit replacing [12,14) by 5 chars is inside and gives [10,23);
        // deleting [5,8) is before and gives [7,17); an edit over [18,25) intersects, so the range
        // stays and its info is reported. An insert exactly at 10 counts as before and one at 20
        // as after.
        if (changeStart >= range.EndOffset)
        {
          // Change after range
          newRange = range;
        }
        else if (changeEnd <= range.StartOffset)
        {
          // Change before range
          newRange = range.Shift(textLenDiff);
        }
        else if (changeStart > range.StartOffset && changeEnd < range.EndOffset)
        {
          // Change inside range
          newRange = range.ExtendRight(textLenDiff);

          // Keeps the innermost range that strictly contains the change: a candidate is replaced
          // when none exists yet or when it contains this range. Outer containing ranges are
          // extended but never reported.
          if (!(extendedRangeInfo is { } extRangeInfo) || extRangeInfo.First.Contains(ref range))
          {
            extendedRangeInfo = rangeInfo;
          }
        }
        else
        {
          // Changes intersect range
          newRange = range;

          if (sourceCodeInfo != null)
          {
            changedCodeInfo.Add(sourceCodeInfo);
          }
        }

        newRangeInfo.Add(Pair.Of(newRange, sourceCodeInfo));
      }

      // Only the innermost containing range is reported, after the loop has seen all ranges.
      if (extendedRangeInfo?.Second != null)
      {
        changedCodeInfo.Add(extendedRangeInfo.Value.Second);
      }

      // The shifted ranges replace the old ones so later edits before the rebuild use current
      // offsets.
      myRangesSourceCodeInfo[documentChange.Document] = newRangeInfo;

      if (changedCodeInfo.Count > 0)
      {
        // Listeners run synchronously inside this change handler.
        RaiseNotifications(new PsiChange(changedCodeInfo, documentChange.ProjectFile));
      }

      // The adjusted ranges are an approximation, so the document is still rebuilt from PSI at the
      // next commit.
      myDirtyDocuments.Add(documentChange.Document);

      myCommitService.RequestCommit(this);
    }

    private void OnTextControlOpened(ITextControl textControl)
    {
      myDirtyDocuments.Add(textControl.Document);

      myCommitService.RequestCommit(this);
    }

    private void OnTextControlClosed(ITextControl textControl)
    {
      // Cached ranges go with the closed editor; a pending rebuild is cancelled only if this was
      // the last dirty document.
      myRangesSourceCodeInfo.Remove(textControl.Document);

      // If not in dirty documents then it has been already processed
      if (!myDirtyDocuments.Contains(textControl.Document))
      {
        return;
      }

      myDirtyDocuments.Remove(textControl.Document);

      if (myDirtyDocuments.Count == 0)
      {
        myCommitService.DropRequest(this);
      }
    }

    #region IAsyncCommitClient

    public Action BeforeCommit()
    {
      // The commit service runs the returned action; no work is done here.
      return BuildRangesSourceCodeInfo;
    }

    private void BuildRangesSourceCodeInfo()
    {
      var documentsToProcess = new List<IDocument>();
      var rangesSourceCodeInfo = new Dictionary<IDocument, IEnumerable<Pair<TextRange, SourceCodeInfo>>>();

      // The start step moves the dirty set into a local list and clears it. The run step builds
      // into a local dictionary. The cache is replaced only on completion, so a cancelled run
      // never publishes partial ranges.
      new InterruptableReadActivityThe(myLifetime, myShellLocks, AsyncActionIsCancelled)
      {
        FuncStart = () =>
        {
          myLogger.Trace("Ranges building started");

          documentsToProcess.AddRange(myDirtyDocuments);

          myDirtyDocuments.Clear();
        },
        FuncRun = () =>
        {
          // A precondition: ranges are read from PSI, which must match the document text.
          myPsiServices.Files.AssertAllDocumentAreCommitted();

          foreach (var document in documentsToProcess)
          {
            // Checked per document here and per node in the collector so an interruption stops the
            // walk quickly.
            InterruptableActivityCookie.CheckAndThrow();

            // Documents with no PSI source file get no entry and stay outside the cache.
            if (document.GetPsiSourceFile(mySolution) is { } psiSourceFile)
            {
              using (CompilationContextCookie.GetOrCreate(psiSourceFile.GetResolveContext()))
              {
                // Ranges from every primary or dominant PSI file of the document are concatenated
                // into one list.
                var psiFiles = myPsiServices.Files.GetPsiFiles<KnownLanguage>(
                  psiSourceFile, PsiLanguageCategories.Primary | PsiLanguageCategories.Dominant);

                var rangesInfo = new List<Pair<TextRange, SourceCodeInfo>>();

                foreach (var psiFile in psiFiles)
                {
                  var rangesCollector = new FileRangesSourceCodeInfoCollector();
                  psiFile.ProcessDescendants(rangesCollector);
                  rangesInfo.AddRange(rangesCollector.RangesSourceCodeInfo);
                }

                rangesSourceCodeInfo[document] = rangesInfo;
              }
            }
          }
        },
        FuncCancelled = () =>
        {
          myLogger.Trace("Ranges building cancelled");

          // Unless AsyncActionIsCancelled returns true, the taken documents are put back as dirty
          // and another commit is requested, so no edit is lost.
          if (AsyncActionIsCancelled())
          {
            return;
          }

          foreach (var document in documentsToProcess)
          {
            myDirtyDocuments.Add(document);
          }

          if (myDirtyDocuments.AnyItem())
          {
            myCommitService.RequestCommit(this);
          }
        },
        FuncCompleted = () =>
        {
          myLogger.Trace("Ranges building completed");

          if (AsyncActionIsCancelled())
          {
            return;
          }

          // Entries are overwritten per document; documents outside this batch keep their previous
          // ranges.
          foreach (var (document, ranges) in rangesSourceCodeInfo)
          {
            myRangesSourceCodeInfo[document] = ranges;
          }
        }
      }.DoStart();
    }

    /// <summary>
    /// After an interruption, another commit is requested so the dirty documents are processed
    /// again.
    /// </summary>
    public void OnInterrupt()
    {
      myCommitService.RequestCommit(this);
    }

    #endregion

    #region IPsiChangesNotifier

    public void Advice(Lifetime lifetime, Action<PsiChange> onChange)
    {
      myNotificationListeners.Add(lifetime, onChange);
    }

    private void RaiseNotifications(PsiChange change)
    {
      foreach (var onChangeHandler in myNotificationListeners)
      {
        onChangeHandler(change);
      }
    }

    #endregion

    internal bool DocumentProcessed(IDocument document)
    {
      // A document counts as processed only when it has ranges and no rebuild is pending.
      return myRangesSourceCodeInfo.ContainsKey(document) && !myDirtyDocuments.Contains(document);
    }

    /// <summary>
    /// Records the document range and SourceCodeInfo of each property, event, field, constant and
    /// function declaration. The walk descends into properties and events, so declarations found
    /// inside them get ranges nested within the outer range, which OnChange resolves to the
    /// innermost.
    /// </summary>
    private class FileRangesSourceCodeInfoCollector : IRecursiveElementProcessor
    {
      public ICollection<Pair<TextRange, SourceCodeInfo>> RangesSourceCodeInfo { get; }

      public FileRangesSourceCodeInfoCollector()
      {
        RangesSourceCodeInfo = new List<Pair<TextRange, SourceCodeInfo>>();
      }

      public bool InteriorShouldBeProcessed(ITreeNode element)
      {
        // No descent into function, field or constant declarations, so nothing nested inside them
        // is recorded.
        return !(element is IFunctionDeclaration) && !(element is IFieldDeclaration) && !(element is IConstantDeclaration);
      }

      /// <summary>
      /// The walk never stops early; it covers the whole file.
      /// </summary>
      public bool ProcessingIsFinished => false;

      public void ProcessBeforeInterior(ITreeNode element)
      {
        InterruptableActivityCookie.CheckAndThrow();

        if (!NeedSourceCodeInfoForElement(element))
        {
          return;
        }

        var range = element.GetDocumentRange();

        // Elements with invalid ranges or without SourceCodeInfo are skipped.
        if (!range.IsValid())
        {
          return;
        }

        var sci = PsiSourceCodeInfoFactory.CreateSourceCodeInfoByTreeNode(element);

        if (sci == null)
        {
          return;
        }

        // Only the text range is stored; the document is the key of the dictionary it goes into.
        RangesSourceCodeInfo.Add(Pair.Of(range.TextRange, sci));
      }

      public void ProcessAfterInterior(ITreeNode element)
      {
      }

      private static bool NeedSourceCodeInfoForElement(ITreeNode element)
      {
        return element is IPropertyDeclaration ||
               element is IMultipleEventDeclaration ||
               element is IFieldDeclaration ||
               element is IConstantDeclaration ||
               element is IFunctionDeclaration;
      }
    }
  }
}
