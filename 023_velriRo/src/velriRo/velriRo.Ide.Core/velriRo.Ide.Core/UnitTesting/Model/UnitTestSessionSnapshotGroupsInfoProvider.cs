/*
 * Builds, for a unit test run, a map from the id strings used as snapshot group names to the
 * persistent ids of the test elements they cover. GetRawSnapshotGroupNamesToElementIdsMap picks
 * one of three key schemes while holding the shell and unit-test read locks: MSTest test case ids
 * read by reflection, plain element ids for Windows 10 Universal projects, or remote task ids. In
 * the task case, every task id of an element maps to the leaf tests beneath it, which
 * CollectLeafTestElementsRec finds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.Threading;
using JetBrains.Collections;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.ReSharper.UnitTesting.MSTest.Provider.New;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.ReSharper.UnitTestFramework.TestRunner;
using JetBrains.Util;
using JetBrains.Util.dataStructures;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTesting.MSTest.Provider.Vanilla.V1;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model
{
  [SolutionComponent]
  internal class UnitTestSessionSnapshotGroupsInfoProvider : IUnitTestSessionSnapshotGroupsInfoProvider
  {
    private readonly IShellLocks myShellLocks;
    private readonly IMsTestTestCaseMap myMsTestTestCaseMap;

    public UnitTestSessionSnapshotGroupsInfoProvider(IShellLocks shellLocks, IMsTestTestCaseMap msTestTestCaseMap)
    {
      myShellLocks = shellLocks;
      myMsTestTestCaseMap = msTestTestCaseMap;
    }

    public IReadOnlyDictionary<string, UnitTestPersistentElementId[]> GetRawSnapshotGroupNamesToElementIdsMap(IUnitTestRun run)
    {
      using (myShellLocks.UsingReadLock())
      using (UT.ReadLock())
      {
        if (run.RunStrategy is MsTestRunStrategy)
        {
          // MSTest runs whose runtime environment does not implement
          // IRequireInProcDataCollectorForProfiling get an empty map.
          return run.RuntimeEnvironment is IRequireInProcDataCollectorForProfiling ? GetMsTestTestCaseIdsToElementIdsMap(run) : new Dictionary<string, UnitTestPersistentElementId[]>();
        }

        if (run.RuntimeEnvironment is IRuntimeEnvironmentWithProject withProject && withProject.Project.IsWindows10UniversalProject())
        {
          return GetTestIdsToElementIdsMap(run);
        }

        return GetTaskIdsToElementIdsMap(run.GetRemoteTaskDepot());
      }
    }

    private IReadOnlyDictionary<string, UnitTestPersistentElementId[]> GetMsTestTestCaseIdsToElementIdsMap(IUnitTestRun run)
    {
      var result = new Dictionary<string, UnitTestPersistentElementId[]>();

      // MsTest tests have custom ids, and we cannot use them while matching with CoverageTask allowed tests.
      // Moreover, we actually need vstest testcase id, but MsTest icons from previous run calculate it from the existing TestCaseId.
      // So need to re-calculate it here.
      foreach (var unitTestElement in run.Elements)
      {
        var testCase = myMsTestTestCaseMap.TestCase<object?>(unitTestElement);
        // Elements with no test case, no Id property or a null Id are skipped. When two elements
        // yield the same id, the later one overwrites the earlier.
        var id = testCase?.GetType().GetProperty("Id")?.GetValue(testCase);
        if (id != null)
          result[id.ToString()!] = [unitTestElement.Id.ToPersistent()];
      }

      return result;
    }

    private static IReadOnlyDictionary<string, UnitTestPersistentElementId[]> GetTestIdsToElementIdsMap(IUnitTestRun run)
    {
      var result = new Dictionary<string, UnitTestPersistentElementId[]>();

      foreach (var unitTestElement in run.Elements)
      {
        // Keys are the elements' own id strings, and a repeated id overwrites the earlier entry.
        result[unitTestElement.Id.Id] = new[] { unitTestElement.Id.ToPersistent() };
      }

      return result;
    }

    private static IReadOnlyDictionary<string, UnitTestPersistentElementId[]> GetTaskIdsToElementIdsMap(ITestRunnerRemoteTaskDepot remoteTaskDepot)
    {
      var result = new Dictionary<string, UnitTestPersistentElementId[]>();

      // Task ids are grouped by element, so an element with several task ids has its leaves
      // collected only once.
      var unitTestElementIdsByTaskIds = new OneToListMap<IUnitTestElement, string>();
      foreach (var (taskId, element) in remoteTaskDepot)
      {
        unitTestElementIdsByTaskIds.AddValue(element, taskId.ToString());
      }

      // TaskFramework tasks may contain several test case ids (as it was for NUnit),
      // so we replace them with just one id - the host root id.
      foreach (var (element, taskIds) in unitTestElementIdsByTaskIds)
      {
        var leafUnitTestPersistentElementIds = new FrugalLocalList<UnitTestPersistentElementId>();
        // Only elements present in the depot are visited. Example: a fixture F with tests A and B,
        // and depot tasks t1 for F, t2 for A and t3 for B; if A and B are Test-kind with no
        // children, the result is t1 → [A, B], t2 → [A], t3 → [B].
        CollectLeafTestElementsRec(element, unitTestElementIdsByTaskIds.Keys.Contains, ref leafUnitTestPersistentElementIds);
        var unitTestPersistentElementIds = leafUnitTestPersistentElementIds.ToArray();

        // All of an element's task ids share the same array instance.
        for (int i = 0; i < taskIds.Count; i++)
          result[taskIds[i]] = unitTestPersistentElementIds;
      }

      return result;
    }

    private static void CollectLeafTestElementsRec(
      IUnitTestElement element,
      Func<IUnitTestElement, bool> includeElement,
      ref FrugalLocalList<UnitTestPersistentElementId> result)
    {
      if (!includeElement(element)) return;

      var elementContainsTests = false;
      foreach (var child in element.Children)
      {
        // Children that are test cases not runnable standalone are not walked and do not count as
        // contained tests.
        if (child is not ITestCase { IsNotRunnableStandalone: true })
        {
          elementContainsTests = true;
          CollectLeafTestElementsRec(child, includeElement, ref result);
        }
      }

      // An element is added only if it is of kind Test and no child was walked. A test whose
      // walkable children all fall outside the depot therefore adds nothing, and neither do those
      // children.
      if (element.IsOfKind(UnitTestElementKind.Test) && !elementContainsTests)
      {
        result.Add(element.Id.ToPersistent());
      }
    }
  }
}
