/*
 * Collects per-test statement coverage from unit test sessions and answers, for each statement,
 * how many covering tests ran, passed and failed, and whether the method's data is outdated. The
 * constructor routes unit test result and element events through grouping events that batch bursts
 * of changes. Their handlers queue affected method node ids in myMethodsToUpdate and fire the
 * update grouping event. That event's handler recomputes MethodCoverageState for the queued
 * methods on the main dispatcher and fires CoverageDetailsChanged with the ids it stored. Shared
 * maps are guarded by myDataAccess, and pending result updates by myTestsWithUpdatedResultsAccess.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Collections.Viewable;
using JetBrains.DataFlow;
using StandardPreconditions = JetBrains.DataFlow.StandardPreconditions;
using JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.Interface;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.velriRo.Workspace.Contract.CoverageTree;
using JetBrains.velriRo.Workspace.Contract.DocumentsMarkup;
using JetBrains.velriRo.Workspace.Contract.DocumentsMarkup.ReverseCoverage;
using JetBrains.velriRo.Workspace.Contract.UnitTesting;
using JetBrains.Lifetimes;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Elements;
using JetBrains.ReSharper.UnitTestFramework.Session;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.Util.DataStructures;
using JetBrains.Util.Logging;

namespace JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.CoverageInfoBuilders.UnitTesting
{
  internal class UnitTestsCoverageDetailsCollection : IStatementsCoverageDetailsCollection, IDisposable
  {
    private readonly IUnitTestSessionRepository myUnitTestSessionRepository;
    private readonly IUnitTestElementManager myUnitTestElementManager;
    private readonly IUnitTestResultManager myUnitTestResultManager;
    private readonly IShellLocks myShellLocks;

    private readonly LifetimeDefinition myLifetimeDefinition;

    /// <summary>
    /// Keyed by session plus persistent test id; in the shown code it is written only in
    /// Initialize, so later passes only read it.
    /// </summary>
    private readonly IDictionary<UnitTestSessionTestId, TestCoverageData> myTestsCoverageData = new ChunkHashMap<UnitTestSessionTestId, TestCoverageData>();
    /// <summary>
    /// Reverse index from a method to every session test whose coverage includes it; the starting
    /// point for both queries and recomputation.
    /// </summary>
    private readonly OneToSetMap<CoverageNodeId, UnitTestSessionTestId> myMethodsToCoveringTestsMap = new OneToSetMap<CoverageNodeId, UnitTestSessionTestId>();
    /// <summary>
    /// Rebuilt together with the next map by UpdateTestIdMaps; one persistent id can resolve to
    /// several live element ids.
    /// </summary>
    private readonly OneToSetMap<UnitTestPersistentElementId, UnitTestElementId> myPersistentTestIdsToTestIdsMap = new OneToSetMap<UnitTestPersistentElementId, UnitTestElementId>();
    private readonly OneToSetMap<UnitTestElementId, UnitTestPersistentElementId> myTestIdsToPersistentTestIdsMap = new OneToSetMap<UnitTestElementId, UnitTestPersistentElementId>();
    /// <summary>
    /// Replaced rather than cleared in OnTestResultsUpdated, so the taken map can be walked without
    /// holding myTestsWithUpdatedResultsAccess.
    /// </summary>
    private OneToSetMap<string, UnitTestElementId> myTestsWithUpdatedResultsBySession = new OneToSetMap<string, UnitTestElementId>();

    private readonly object myDataAccess = new object();
    private readonly object myTestsWithUpdatedResultsAccess = new object();

    /// <summary>
    /// Last published state per method; GetCoverageDetails falls back to zero counts for methods
    /// missing here.
    /// </summary>
    private readonly IDictionary<CoverageNodeId, MethodCoverageState> myMethodsCoverageState = new Dictionary<CoverageNodeId, MethodCoverageState>();
    private readonly GroupingEvent myUpdateMethodsCoverageStateGroupingEvent;

    /// <summary>
    /// Start time of the most recent update pass that claimed each method; an older pass compares
    /// against it and drops its result when a newer pass has claimed the same method.
    /// </summary>
    private readonly IDictionary<CoverageNodeId, DateTime> myMethodUpdateStartTimes = new Dictionary<CoverageNodeId, DateTime>();
    /// <summary>
    /// Methods waiting for recomputation; UpdateMethodsCoverageState takes the whole set and
    /// installs a fresh one under myDataAccess.
    /// </summary>
    private ISet<CoverageNodeId> myMethodsToUpdate;

    public UnitTestsCoverageDetailsCollection(
      IEnumerable<TestCoverageInfo> testsCoverageInfo,
      IUnitTestSessionRepository unitTestSessionRepository,
      IUnitTestElementManager unitTestElementManager,
      IUnitTestResultManager unitTestResultManager,
      IShellLocks shellLocks)
    {
      myUnitTestSessionRepository = unitTestSessionRepository;
      myUnitTestElementManager = unitTestElementManager;
      myUnitTestResultManager = unitTestResultManager;
      myShellLocks = shellLocks;
      myLifetimeDefinition = Lifetime.Define();

      // The same token is passed to Fire below, so this class can raise the signal while
      // EnsureReadonly guards it from other firers.
      var readonlyToken = new StandardPreconditions.ReadonlyToken("UnitTestsCoverageDetailsCollection.ReadonlyToken");
      CoverageDetailsChanged = new JetBrains.DataFlow.Signal<CoverageDetailsChangedEventArgs>(myLifetimeDefinition.Lifetime,
          "UnitTestsCoverageDetailsCollection.CoverageDetailsChanged")
        .EnsureReadonly(myLifetimeDefinition.Lifetime, readonlyToken);
      CoverageDetailsChanged.LogFirings(myLifetimeDefinition.Lifetime, Logger.GetLogger(GetType()));

      // Set up UpdateMethodsCoverageState group event.
      myMethodsToUpdate = new JetHashSet<CoverageNodeId>(myMethodsToCoveringTestsMap.Keys);
      // A 200 ms grouping window collapses many update requests into one recomputation.
      myUpdateMethodsCoverageStateGroupingEvent = shellLocks.CreateGroupingEvent(
        myLifetimeDefinition.Lifetime, "UnitTestsCoverageDetailsCollection.UpdateMethodsCoverageState",
        TimeSpan.FromMilliseconds(200), null);
      // Recomputes on the main dispatcher, then fires CoverageDetailsChanged with only the methods
      // whose new state was actually stored.
      myUpdateMethodsCoverageStateGroupingEvent.Outgoing.Advise(myLifetimeDefinition.Lifetime,
        () => myShellLocks.Tasks.StartNew(myLifetimeDefinition.Lifetime, Scheduling.MainDispatcher,
          () =>
          {
            var result = UpdateMethodsCoverageState();

            CoverageDetailsChanged.Fire(new CoverageDetailsChangedEventArgs(result), readonlyToken);
          }));

      // Set up TestResultUpdated group event
      var testResultUpdatedGroupingEvent = shellLocks.CreateGroupingEvent(
        myLifetimeDefinition.Lifetime, "UnitTestsCoverageDetailsCollection.TestResultUpdated",
        TimeSpan.FromMilliseconds(100), null);
      testResultUpdatedGroupingEvent.Outgoing.Advise(myLifetimeDefinition.Lifetime, OnTestResultsUpdated);

      // Each result update records its session id and element id under its own lock, then signals
      // the 100 ms grouping event; the batch is processed in OnTestResultsUpdated.
      unitTestResultManager.UnitTestResultUpdated.Advise(myLifetimeDefinition.Lifetime, args =>
      {
        lock (myTestsWithUpdatedResultsAccess)
        {
          myTestsWithUpdatedResultsBySession.Add(args.Session.Id, args.Element.Id);
        }

        testResultUpdatedGroupingEvent.FireIncomingDontProlongate();
      });

      // Set up TestElementsChanged group event
      var testElementsChangedGroupingEvent = shellLocks.CreateGroupingEvent(
        myLifetimeDefinition.Lifetime, "UnitTestsCoverageDetailsCollection.TestElementsChanged",
        TimeSpan.FromMilliseconds(500), null);
      testElementsChangedGroupingEvent.Outgoing.Advise(myLifetimeDefinition.Lifetime, OnTestElementsChanged);

      // Creation, removal and change of elements all feed one 500 ms grouping event, since any of
      // them can change which element ids a persistent id resolves to.
      unitTestElementManager.UnitTestElementsChanged.Advise(myLifetimeDefinition.Lifetime,
        _ => testElementsChangedGroupingEvent.FireIncomingDontProlongate());
      unitTestElementManager.UnitTestElementsRemoved.Advise(myLifetimeDefinition.Lifetime,
        _ => testElementsChangedGroupingEvent.FireIncomingDontProlongate());
      unitTestElementManager.UnitTestElementsCreated.Advise(myLifetimeDefinition.Lifetime,
        _ => testElementsChangedGroupingEvent.FireIncomingDontProlongate());

      // Finally, populate coverage data
      Initialize(testsCoverageInfo);
    }

    /// <summary>
    /// Later entries with an already seen SessionTestId overwrite the stored data, but their method
    /// keys are still added to the index. State is computed synchronously here, and
    /// CoverageDetailsChanged is not fired for it.
    /// </summary>
    private void Initialize(IEnumerable<TestCoverageInfo> testsCoverageInfo)
    {
      lock (myDataAccess)
      {
        foreach (var testCoverageInfo in testsCoverageInfo)
        {
          var testCoverageData = new TestCoverageData(testCoverageInfo.MethodsCoverageInfo);
          myTestsCoverageData[testCoverageInfo.SessionTestId] = testCoverageData;
          foreach (var methodNodeId in testCoverageData.MethodsCoverageInfo.Keys)
            myMethodsToCoveringTestsMap.Add(methodNodeId, testCoverageInfo.SessionTestId);

          myMethodsToUpdate.AddRange(testCoverageData.MethodsCoverageInfo.Keys);
        }

        UpdateTestIdMaps();
      }

      // Called outside the lock, because UpdateMethodsCoverageState takes myDataAccess itself
      // around each short step.
      UpdateMethodsCoverageState();
    }

    public Lifetime Lifetime => myLifetimeDefinition.Lifetime;

    public JetBrains.DataFlow.ISignal<CoverageDetailsChangedEventArgs> CoverageDetailsChanged { get; }

    public IStatementCoverageDetails GetCoverageDetails(StatementId statementId)
    {
      // Synthetic statements report zero counts and not outdated without taking the lock.
      if (statementId.IsSynthetic())
        return new UnitTestsCoverageDetails(this, statementId, false, 0, 0, 0);

      lock (myDataAccess)
      {
        var outdated = false;
        var coveredTimesCount = 0;
        var passedTimesCount = 0;
        var failedTimesCount = 0;

        // A method with no published state yet reports zero counts and is not outdated.
        if (myMethodsCoverageState.TryGetValue(statementId.MethodNodeId, out var methodCoverageState))
        {
          outdated = methodCoverageState.Outdated;
          methodCoverageState.GetCoveringTestsCount(statementId.StatementIndex, out coveredTimesCount,
            out passedTimesCount, out failedTimesCount);
        }

        return new UnitTestsCoverageDetails(this, statementId, outdated, coveredTimesCount, passedTimesCount,
          failedTimesCount);
      }
    }

    /// <summary>
    /// Returns distinct element and session pairs. For each session test covering the method whose
    /// data marks this statement index as covered, it resolves the session and every current
    /// element for its persistent id, skipping any that no longer exist.
    /// </summary>
    public IEnumerable<Pair<IUnitTestElement, IUnitTestSession>> GetCoveringTests(StatementId statementId)
    {
      lock (myDataAccess)
      {
        ICollection<Pair<IUnitTestElement, IUnitTestSession>> result;

        // An unindexed method yields the shared empty list instead of a new collection.
        if (statementId.IsSynthetic() || !myMethodsToCoveringTestsMap.ContainsKey(statementId.MethodNodeId))
          result = EmptyList<Pair<IUnitTestElement, IUnitTestSession>>.InstanceList;
        else
        {
          // A set, so the same element and session reached through several session tests appear
          // once.
          result = new ChunkHashSet<Pair<IUnitTestElement, IUnitTestSession>>();

          // Determine covering sessions.
          foreach (var sessionTestId in myMethodsToCoveringTestsMap[statementId.MethodNodeId])
          {
            var testCoverageData = myTestsCoverageData[sessionTestId];
            if (testCoverageData.MethodsCoverageInfo[statementId.MethodNodeId].StatementIsCovered(statementId
              .StatementIndex))
            {
              var session = myUnitTestSessionRepository.GetById(sessionTestId.SessionId);
              if (session == null)
                continue; // Session has been deleted.

              foreach (var testId in myPersistentTestIdsToTestIdsMap[sessionTestId.PersistentElementId])
              {
                var element = myUnitTestElementManager.GetElementById(testId);
                if (element == null)
                  continue; // Test element has been deleted.

                result.Add(Pair.Of(element, session));
              }
            }
          }
        }

        return result;
      }
    }

    /// <summary>
    /// Works on the main dispatcher. Example: element E updated in session S maps to persistent id
    /// P; if (S, P) has coverage for methods M1 and M2, both are queued and the update event fires
    /// once for the whole batch.
    /// </summary>
    private void OnTestResultsUpdated()
    {
      myShellLocks.Tasks.StartNew(myLifetimeDefinition.Lifetime, Scheduling.MainDispatcher, () =>
      {
        OneToSetMap<string, UnitTestElementId> sessionIdToTestIdMap;
        lock (myTestsWithUpdatedResultsAccess)
        {
          // The swap lets new result events collect into a fresh map while this batch is
          // processed.
          sessionIdToTestIdMap = myTestsWithUpdatedResultsBySession;
          myTestsWithUpdatedResultsBySession = new OneToSetMap<string, UnitTestElementId>();
        }

        var anyTestUpdated = false;

        foreach (var s in sessionIdToTestIdMap)
        {
          var sessionId = s.Key;

          foreach (var testId in s.Value)
          {
            // The lock is taken per test id rather than for the whole loop, keeping each hold
            // short.
            lock (myDataAccess)
            {
              var persistentIds = myTestIdsToPersistentTestIdsMap[testId];

              foreach (var persistentId in persistentIds)
              {
                var key = new UnitTestSessionTestId(sessionId, persistentId);

                // Tests with no coverage data in this session, or covering no methods, queue
                // nothing and do not trigger a recomputation.
                if (!myTestsCoverageData.TryGetValue(key, out var coverageData) ||
                    0 == coverageData.MethodsCoverageInfo.Count)
                  continue;

                myMethodsToUpdate.AddRange(coverageData.MethodsCoverageInfo.Keys);
                anyTestUpdated = true;
              }
            }
          }
        }

        if (anyTestUpdated)
          myUpdateMethodsCoverageStateGroupingEvent.FireIncomingDontProlongate();
      });
    }

    /// <summary>
    /// Any element change can remap persistent ids, so every covered method is queued and both id
    /// maps are rebuilt before the update event fires.
    /// </summary>
    private void OnTestElementsChanged()
    {
      myShellLocks.Tasks.StartNew(myLifetimeDefinition.Lifetime, Scheduling.MainDispatcher, () =>
      {
        lock (myDataAccess)
        {
          myMethodsToUpdate.AddRange(myTestsCoverageData.Values.SelectMany(testCoverageData => testCoverageData.MethodsCoverageInfo.Keys));

          UpdateTestIdMaps();

          myUpdateMethodsCoverageStateGroupingEvent.FireIncomingDontProlongate();
        }
      });
    }

    /// <summary>
    /// Clears and refills both directions from the element manager under the shell read lock and
    /// the UT read lock. Callers already hold myDataAccess, which is reentrant, so the nested lock
    /// is harmless.
    /// </summary>
    private void UpdateTestIdMaps()
    {
      lock (myDataAccess)
      {
        myPersistentTestIdsToTestIdsMap.Clear();
        myTestIdsToPersistentTestIdsMap.Clear();

        using (myShellLocks.UsingReadLock())
        using (UT.ReadLock())
        {
          foreach (var sessionTestId in myTestsCoverageData.Keys)
          {
            var testIds =
              myUnitTestElementManager.GetElementsByPersistentIds(new[] { sessionTestId.PersistentElementId })
                .Select(t => t.Id).ToList();

            myPersistentTestIdsToTestIdsMap.AddRange(sessionTestId.PersistentElementId, testIds);
            foreach (var testId in testIds)
              myTestIdsToPersistentTestIdsMap.Add(testId, sessionTestId.PersistentElementId);
          }
        }
      }
    }


    /// <summary>
    /// Claims, computes and publishes. Example: a pass at t1 stamps M, then a pass at t2 restamps
    /// M; when the t1 pass finishes, the stamp t2 differs from t1, so it drops its result and the
    /// t2 pass stores its own. CheckAndThrow lets an interrupting activity abandon the pass midway.
    /// </summary>
    private IReadOnlySet<CoverageNodeId> UpdateMethodsCoverageState()
    {
      var result = new JetHashSet<CoverageNodeId>();
      IEnumerable<CoverageNodeId> methodNodeIds;
      var currentStartTime = DateTime.Now;

      lock (myDataAccess)
      {
        methodNodeIds = myMethodsToUpdate;
        myMethodsToUpdate = new JetHashSet<CoverageNodeId>();

        foreach (var methodNodeId in methodNodeIds)
          myMethodUpdateStartTimes[methodNodeId] = currentStartTime;
      }

      foreach (var methodNodeId in methodNodeIds)
      {
        InterruptableActivityCookie.CheckAndThrow();
        IDictionary<UnitTestSessionTestId, TestCoverageData> coveringTestsData;
        lock (myDataAccess)
        {
          // A method that no test covers is skipped and keeps no state.
          if (!myMethodsToCoveringTestsMap.ContainsKey(methodNodeId))
            continue; // opened document verson doesn't match covering test versions from the last session
          // Snapshots the covering tests' data under the lock, so the slow per-element loop below
          // runs unlocked.
          coveringTestsData = myMethodsToCoveringTestsMap[methodNodeId]
            .ToDictionary(id => id, id => myTestsCoverageData[id]);
        }

        var methodCoverageState = new MethodCoverageState();

        foreach (var pair in coveringTestsData)
        {
          InterruptableActivityCookie.CheckAndThrow();
          var sessionTestId = pair.Key;
          var testCoverageData = pair.Value;

          // A deleted session contributes nothing to the counts.
          var session = myUnitTestSessionRepository.GetById(sessionTestId.SessionId);
          if (session == null)
            continue;

          IEnumerable<UnitTestElementId> elements;
          lock (myDataAccess)
          {
            elements = myPersistentTestIdsToTestIdsMap[sessionTestId.PersistentElementId].ToList();
          }
          foreach (var elementId in elements)
          {
            InterruptableActivityCookie.CheckAndThrow();
            bool isFailed;
            bool isDirty;
            using (myShellLocks.UsingReadLock())
            using (UT.ReadLock())
            {
              var element = myUnitTestElementManager.GetElementById(elementId);
              if (element == null)
                continue;

              var testResult = myUnitTestResultManager.GetResult(element, session);
              // Ignored results are not counted. Every other result adds this method's statement
              // coverage together with its failed and dirty flags.
              if (testResult.Status.Has(UnitTestStatus.Ignored))
                continue;

              isFailed = testResult.Status.Has(UnitTestStatus.Failed);
              isDirty = testResult.IsDirtyTest();
            }
            methodCoverageState.AddCoveringTest(testCoverageData.MethodsCoverageInfo[methodNodeId], isFailed, isDirty);
          }
        }

        lock (myDataAccess)
        {
          // If another pass removed the entry, the MaxValue default also fails the comparison, so
          // this stale result is dropped.
          if (myMethodUpdateStartTimes.GetValueSafe(methodNodeId, DateTime.MaxValue) != currentStartTime)
            continue;

          myMethodUpdateStartTimes.Remove(methodNodeId);
          myMethodsCoverageState[methodNodeId] = methodCoverageState;
          result.Add(methodNodeId);
        }
      }

      return result;
    }

    public void Dispose()
    {
      // Ends the lifetime that every subscription, grouping event and scheduled task here was
      // registered with.
      myLifetimeDefinition.Terminate();
    }

    /// <summary>
    /// Coverage of one session test: each method node id maps to its statement coverage.
    /// ToDictionary throws if the input repeats a MethodNodeId.
    /// </summary>
    private class TestCoverageData
    {
      public TestCoverageData(IEnumerable<MethodCoverageInfo> methodCoverageInfo)
      {
        MethodsCoverageInfo =
          methodCoverageInfo.ToDictionary(info => info.MethodNodeId, info => info.StatementsCoverageInfo);
      }

      public IDictionary<CoverageNodeId, StatementsCoverageInfo> MethodsCoverageInfo { get; }
    }
  }
}
