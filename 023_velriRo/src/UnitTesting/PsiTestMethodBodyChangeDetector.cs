/*
 * Marks unit tests as outdated when the PSI change notifier reports edits to members whose names
 * match a test's short name. The constructor subscribes to the notifier and collects the changed
 * member names per project file into a shared map. It then fires a grouping event that runs
 * OnPsiChangesDetected once per 200 ms batch. That handler takes the whole map and, on a
 * free-threaded task, finds the matching tests under a read lock and marks each one and its
 * descendants as outdated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.Progress;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Common.Util;
using JetBrains.Diagnostics;
using JetBrains.DocumentModel;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.PsiBasedAffectedTestsDetection
{
  [SolutionComponent]
  public class PsiTestMethodBodyChangeDetector
  {
    private readonly Lifetime myLifetime;
    private readonly ILogger myLogger;
    private readonly IUnitTestElementRepository myRepository;
    private readonly IUnitTestResultManager myResultManager;
    private readonly IShellLocks myShellLocks;
    private OneToSetMap<IProjectFile, string> myUnprocessedChangedMethodNames = new OneToSetMap<IProjectFile, string>();

    public PsiTestMethodBodyChangeDetector(
      Lifetime lifetime, ILogger logger, IPsiChangesNotifier notifier, IUnitTestElementRepository repository,
      IUnitTestResultManager resultManager, IShellLocks shellLocks)
    {
      myLifetime = lifetime;
      myLogger = logger;
      myRepository = repository;
      myResultManager = resultManager;
      myShellLocks = shellLocks;

      var groupingPsiChangeDetectedEvent =
        shellLocks.CreateGroupingEvent(
          lifetime, "PsiTestMethodBodyChangeDetector.PsiChangeDetected", TimeSpan.FromMilliseconds(200),
          OnPsiChangesDetected);

      notifier.Advice(lifetime, change =>
      {
        var changedCodeInfo = change.ChangedCodeInfo.Select(info => info.TypeMemberName).ToList();

        if (changedCodeInfo.Count == 0)
        {
          return;
        }

        // The grouping event is fired only when AddRange returns true for this file's names.
        if (myUnprocessedChangedMethodNames.AddRange(change.ProjectFile, changedCodeInfo))
        {
          groupingPsiChangeDetectedEvent.FireIncomingDontProlongate();
        }
      });
    }

    private void OnPsiChangesDetected()
    {
      // The map is swapped before the task starts, so names reported while the task runs go into
      // the fresh map and reach a later batch, while the captured map is only read by the task.
      var changedMethodNames = myUnprocessedChangedMethodNames;
      myUnprocessedChangedMethodNames = new OneToSetMap<IProjectFile, string>();

      myShellLocks.Tasks.StartNew(
        myLifetime, Scheduling.FreeThreaded, () =>
        {
          foreach (var projectFile in changedMethodNames.Keys)
          {
            var projectFileChangedMethodNames = changedMethodNames[projectFile];
            var outdatedTests = new List<IUnitTestElement>();

            using (myShellLocks.UsingReadLock())
            {
              // A project file can become invalid between the change report and this task; its
              // names are then dropped.
              if (!projectFile.IsValid())
              {
                continue;
              }

              // Matching is by short name within the same file only: a change to member "Foo"
              // marks any test in that file whose ShortName is "Foo".
              foreach (var test in myRepository.GetBy(projectFile)
                                               .Where(e => projectFileChangedMethodNames.Contains(e.ShortName)))
              {
                outdatedTests.Add(test);
              }
            }

            // Marking runs after the read lock has been released, using the list gathered under
            // it.
            foreach (var test in outdatedTests)
            {
              myLogger.Trace("Test {0} outdated", test.ShortName);

              // Walks the test and its children recursively, marking every element visited as
              // outdated.
              test.Dfs(e => e.Children, e => myResultManager.MarkOutdated(e));
            }
          }
        });
    }
  }
}
