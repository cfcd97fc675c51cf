/*
 * Marks unit test results outdated when edited source code is covered by those tests, using
 * reverse coverage data from the solution coverage workspace. While the
 * UsePsiBasedChangesDetection setting is true and the workspace has a snapshot container, each
 * SourceCodeInfo from a PSI change goes into a shared pending set and fires a grouping event. When
 * the grouped event fires, ProcessGroupedPsiChanges copies the pending set, maps each item to a
 * coverage node and collects the tests covering those nodes. Those test elements and their
 * descendants are then marked outdated, and the copied items leave the pending set once that task
 * completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Store;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Common.Util;
using JetBrains.DataFlow;
using JetBrains.Diagnostics;
using JetBrains.velriRo.DataAccess.UnifiedTestDataModel;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.PsiBasedAffectedTestsDetection.AstProcessing;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting.Settings;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.velriRo.Shared.LightContainer;
using JetBrains.velriRo.Shared.Tasks;
using JetBrains.velriRo.Workspace;
using JetBrains.velriRo.Workspace.Contract.CoverageTreeReverseCoverage;
using JetBrains.velriRo.Workspace.Contract.SourceCodeMapping;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Resources.Shell;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Elements;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Collections;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.PsiBasedAffectedTestsDetection
{
  [SolutionComponent]
  internal class PsiBasedAffectedTestsDetector
  {
    private readonly Lifetime                                 myLifetime;
    private readonly ILogger                                  myLogger;
    private readonly IUnitTestElementManager                  myUnitTestElementManager;
    private readonly IUnitTestResultManager                   myUnitTestResultManager;
    private readonly IThreading                               myThreading;
    private readonly GroupingEvent                            myPsiChangeDetectedGroupingEvent;
    /// <summary>
    /// Pending changes shared between the notifier callback and the grouped processing; the Full
    /// comparer makes an item that is already pending a duplicate.
    /// </summary>
    private readonly JetHashSet<SourceCodeInfo>               myUnprocessedSourceCodeInfo;

    public PsiBasedAffectedTestsDetector(Lifetime lifetime, ILogger logger,
      IPsiChangesNotifier psiChangesNotifier,
      ISolutionCoverageWorkspaceController solutionCoverageWorkspaceController, 
      IUnitTestElementManager unitTestElementManager, IUnitTestResultManager unitTestResultManager,
      ISettingsStore settingsStore, IThreading threading)
    {
      myLifetime = lifetime;
      myLogger = logger;
      myUnitTestElementManager = unitTestElementManager;
      myUnitTestResultManager = unitTestResultManager;
      myThreading = threading;
      
      // Incoming fires are grouped with a 300 ms delay, so a burst of edits leads to one outgoing
      // fire and one lookup pass.
      myPsiChangeDetectedGroupingEvent = threading.CreateGroupingEvent(lifetime,
        "PsiBasedAffectedTestsDetector.PsiChangeDetectedGroupingEvent", 300.Milliseconds(), null);
      myPsiChangeDetectedGroupingEvent.Incoming.LogFirings(lifetime, logger);
      myPsiChangeDetectedGroupingEvent.Outgoing.LogFirings(lifetime, logger);
      
      myUnprocessedSourceCodeInfo = new JetHashSet<SourceCodeInfo>(SourceCodeInfoEqualityComparer.Full);

      var settings = settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide);
      var usePsiBasedChangesDetection = settings.GetValueProperty(lifetime, (ContinuousTestingSettings s) => s.UsePsiBasedChangesDetection);


      // Runs once for a workspace already bound and again for each later binding. Every
      // subscription inside is tied to the snapshot lifetime, so it ends when the snapshot is
      // replaced or the setting turns false.
      Action<IWorkspace> onWorkspace = workspace =>
      {
        usePsiBasedChangesDetection.WhenTrue(workspace.Lifetime, lt =>
        {
          workspace.SnapshotContainer.WhenNotNull(lt, (snapshotLifetime, snapshotContainer) =>
          {
            var sourceCodeToCoverageTreeMapper = snapshotContainer.GetComponent<ISourceCodeToCoverageTreeMapper>();
            var coverageTreeReverseCoverageProvider = snapshotContainer.GetComponent<ICoverageTreeReverseCoverageProvider>();

            // The handler captures this snapshot's mapper and reverse coverage provider, so
            // lookups always use the current snapshot's components.
            myPsiChangeDetectedGroupingEvent.Outgoing.Advise(snapshotLifetime,
              () => ProcessGroupedPsiChanges(snapshotLifetime, sourceCodeToCoverageTreeMapper, coverageTreeReverseCoverageProvider));

            psiChangesNotifier.Advice(snapshotLifetime, change =>
            {
              foreach (var sourceCodeInfo in change.ChangedCodeInfo)
              {
                OnPsiChangeDetected(sourceCodeInfo);
              }
            });
          });
        });
      };

      solutionCoverageWorkspaceController.TryExecuteWithWorkspace(onWorkspace);
      solutionCoverageWorkspaceController.BoundToWorkspace.Advise(lifetime, onWorkspace);
    }

    private void OnPsiChangeDetected([NotNull] SourceCodeInfo sourceCodeInfo)
    {
      // Add returns false for an item that is already pending, so a repeated edit of the same code
      // before processing does not fire again.
      if (myUnprocessedSourceCodeInfo.Add(sourceCodeInfo))
      {
        myPsiChangeDetectedGroupingEvent.FireIncomingDontProlongate();  
      }
    }

    private void ProcessGroupedPsiChanges(Lifetime lifetime, ISourceCodeToCoverageTreeMapper sourceCodeToCoverageTreeMapper,
      ICoverageTreeReverseCoverageProvider coverageTreeReverseCoverageProvider)
    {
      // Works on a copy so that items added while the task runs are not removed by the
      // continuation and stay pending for the next grouped fire.
      var unprocessedSourceCodeInfo = new List<SourceCodeInfo>(myUnprocessedSourceCodeInfo);
      var task =
        FindAffectedTestsAsync(lifetime, sourceCodeToCoverageTreeMapper, coverageTreeReverseCoverageProvider, unprocessedSourceCodeInfo);
      
      task.LogOnFaulted(myLogger);

      // ContinueWith runs whether the task succeeded or faulted, so processed items are always
      // cleared; the set is changed on the main thread scheduler.
      task.ContinueWith(_ => myUnprocessedSourceCodeInfo.RemoveRange(unprocessedSourceCodeInfo),
        myThreading.Tasks.GuardedMainThreadScheduler);
    }
    
    private async Task FindAffectedTestsAsync(Lifetime lifetime, ISourceCodeToCoverageTreeMapper sourceCodeToCoverageTreeMapper,
      ICoverageTreeReverseCoverageProvider coverageTreeReverseCoverageProvider,
      IEnumerable<SourceCodeInfo> changedSourceCodeInfo)
    {
      await myThreading.Tasks.YieldToIfNeeded(lifetime);
      
      var testIds = new JetHashSet<UnitTestPersistentElementId>();
      foreach (var sourceCodeInfo in changedSourceCodeInfo)
      {
        // A null node means the changed code has no coverage data, so it marks nothing.
        var coverageNodeId = await sourceCodeToCoverageTreeMapper.TryFindCoverageNode(sourceCodeInfo);
        if (coverageNodeId != null)
        {
          var sessionTestIds = 
            await coverageTreeReverseCoverageProvider.GetTestsCoveringNode(coverageNodeId);

          testIds.AddRange(sessionTestIds.Select(sessionTestId => sessionTestId.PersistentElementId));
        }
      }

      // Skips the read lock when no covering tests were found.
      if (testIds.Count == 0)
        return;
      
      await myThreading.Tasks.YieldIfNeeded(myLifetime);

      using (ReadLockCookie.Create())
      {
        var elements = myUnitTestElementManager.GetElementsByPersistentIds(testIds);
        foreach (var element in elements)
        {
          // Dfs visits the element and every descendant, so a fixture holding two tests leads to
          // three MarkOutdated calls.
          element.Dfs(e => e.Children, e => myUnitTestResultManager.MarkOutdated(e));
        }
      }
    }
  }
}
