/*
 * Answers requests from markup adapters for the tests that cover a coverage line marker, one page
 * at a time. Per highlighter, a loader is created on first request and cached; it starts
 * background tasks that collect test results into a dictionary keyed by test element id, then
 * sorts them once every task has finished. Each request returns up to 500 tests, starting at the
 * count the client says it has already received. When a loader finishes loading, a timer removes
 * it from the cache and disposes it one minute later, so a later request for the same highlighter
 * builds a new loader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Collections.Viewable;
using JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.Interface;
using JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.Interface.UnitTesting;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Rd.Tasks;
using JetBrains.ReSharper.Host.Features.Daemon;
using JetBrains.ReSharper.Host.Features.UnitTesting;
using JetBrains.ReSharper.Host.Platform.Icons;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Session;
using JetBrains.ReSharper.UnitTestFramework.UI;
using JetBrains.Rider.Model;
using JetBrains.TextControl.DocumentMarkup;
using JetBrains.Util;
using JetBrains.Util.Concurrency;

namespace JetBrains.velriRo.RiderPlugin.Backend.Highlighting.LineMarkers
{
  [SolutionComponent]
  internal class RiderCoverageLineMarkerCoveringTestsProvider
  {
    private readonly IconHost myIconHost;
    private readonly IUnitTestResultManager myUnitTestResultManager;
    private readonly IThreading myThreading;
    
    private static readonly Key<RdVelriRoLineMarkerCoveringTestsProviderModel> ourMarkupExtensionKey =
      new Key<RdVelriRoLineMarkerCoveringTestsProviderModel>("DOT_COVER_COVERING_TESTS_PROVIDER_KEY");
    /// <summary>
    /// Page size: a request returns at most this many tests, and the result flags whether more
    /// remain.
    /// </summary>
    private const int TestsToSendLimit = 500;
    
    /// <summary>
    /// Delay between a loader finishing and its removal from the cache.
    /// </summary>
    private static readonly TimeSpan ourHighlighterTestsCacheTime = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Keyed by highlighter instance; written by the request handler and emptied by the delayed
    /// removal queued in CreateCoveringTestsLoader.
    /// </summary>
    private readonly IDictionary<IHighlighter, HighlighterCoveringTestsLoader> myCoveringTestsLoaders =
      new Dictionary<IHighlighter, HighlighterCoveringTestsLoader>();

    public RiderCoverageLineMarkerCoveringTestsProvider(Lifetime lifetime, RiderMarkupHost riderMarkupHost,
      IconHost iconHost, IUnitTestResultManager unitTestResultManager, IThreading threading)
    {
      myIconHost = iconHost;
      myUnitTestResultManager = unitTestResultManager;
      myThreading = threading;
      riderMarkupHost.MarkupAdapters.View(lifetime, InitReverseCoverageMarkupExtension);
    }

    private void InitReverseCoverageMarkupExtension(Lifetime adapterLifetime, IRiderMarkupModelAdapter adapter)
    {
      // Adapters that lack this extension get no handler because of the null-conditional call.
      var markupExtension = adapter.GetExtension(ourMarkupExtensionKey);
      markupExtension?.GetCoveringTests.Set((lifetime, model) =>
      {
        // Ids that don't resolve to a line marker highlighter yield a faulted task instead of an
        // empty result.
        if (!(adapter.GetHighlighter(model.HighlighterId) is RiderCoverageLineMarkerHighlighter highlighter))
          return RdTask<RdVelriRoCoveringTestsRequestResult>.Faulted(
            new ApplicationException("Unsupported highlighter type"));

        // Later pages for the same highlighter reuse the cached loader, so paging runs over one
        // sorted list.
        if (!myCoveringTestsLoaders.TryGetValue(highlighter, out var loader))
        {
          loader = CreateCoveringTestsLoader(adapterLifetime, highlighter);
          myCoveringTestsLoaders[highlighter] = loader;
        }

        // ReceivedTestsCount is the offset into the sorted list, so a client asks for the next
        // page by sending how many tests it holds.
        return loader.GetLoadedTests(model.ReceivedTestsCount).ToRdTask();
      });
    }

    private HighlighterCoveringTestsLoader CreateCoveringTestsLoader(Lifetime lifetime,
      RiderCoverageLineMarkerHighlighter highlighter)
    {
      var loader = new HighlighterCoveringTestsLoader(
        highlighter.StatementsCoverageDetails, myIconHost, myUnitTestResultManager, myThreading);
      
      // The removal timer starts when loading completes, not at the first request, and is queued
      // on the adapter's lifetime.
      loader.WhenLoaded().ContinueWith(_ =>
        myThreading.QueueAt(lifetime, "RiderCoverageLineMarkerCoveringTestsProvider.RemoveTestsCache",
          ourHighlighterTestsCacheTime,
          () =>
          {
            var corresponingLoader = myCoveringTestsLoaders[highlighter];
            myCoveringTestsLoaders.Remove(highlighter);
            corresponingLoader.Dispose();
          }));

      return loader;
    }

    private class HighlighterCoveringTestsLoader : IDisposable
    {
      private readonly LifetimeDefinition myLifetimeDefinition;
      private IList<RdVelriRoCoveringTest> myLoadedTests;
      private readonly Task myWhenLoadedTask;

      public HighlighterCoveringTestsLoader(
        IEnumerable<IStatementCoverageDetails> statementsCoverageDetails, IconHost iconHost,
        IUnitTestResultManager unitTestResultManager, IThreading threading)
      {
        // Each loader owns a lifetime derived from Eternal; Dispose terminates it, which ends the
        // loading tasks started with it.
        myLifetimeDefinition = Lifetime.Define(Lifetime.Eternal);
        // Keying by element id means a test covering several statements appears once; the last
        // task to write an entry wins.
        var loadedTestsById = new Dictionary<string, RdVelriRoCoveringTest>();
        // Details that aren't unit test coverage details map to null and are dropped by
        // SelectNotNull, so they start no task.
        var loadTasks = statementsCoverageDetails.SelectNotNull(details =>
        {
          if (!(details is IUnitTestsCoverageDetails unitTestsCoverageDetails))
            return null;
          
          // Tasks run free-threaded and in parallel, one per statement's details.
          return threading.Tasks.StartNew(myLifetimeDefinition.Lifetime, Scheduling.FreeThreaded, () =>
          {
            var tests = unitTestsCoverageDetails.GetCoveringTests().AsCollection();
            foreach (var pair in tests)
            {
              using (UT.ReadLock())
              {
                var element = pair.First;
                var session = pair.Second;

                var result = unitTestResultManager.GetResult(element, session);
                var state = result.Status.GetResultStatus();
                var iconId = UnitTestIconManager.GetStateImage(result.Status, result.Outdated);
                // The lock is needed because several tasks write to this dictionary at the same
                // time.
                lock (loadedTestsById)
                  loadedTestsById[element.Id.ToString()] = new RdVelriRoCoveringTest(element.Id.ToString(),
                    element.GetNamespace().QualifiedName,
                    element.GetPresentation((IUnitTestElement)null, false),
                    session.Id,
                    session.Name.Value, state.ToRd(), result.Outdated, result.ShortMessage,
                    iconHost.Transform(iconId));
              }
            }
          });
        });
        // The sort runs only after all tasks have ended, on the threading scheduler. Failed tests
        // come first; within the same failed state, current results precede outdated ones. For
        // example, passed-outdated, failed-outdated, passed and failed-current sort as
        // failed-current, failed-outdated, passed, passed-outdated.
        myWhenLoadedTask = Task.WhenAll(loadTasks).ContinueWith(t =>
        {
          myLoadedTests = loadedTestsById.Values
            .OrderBy(test => test, Comparer<RdVelriRoCoveringTest>.Create((left, right) =>
            {
              var leftFailed = left.Status.Has(RdUnitTestStatus.Failed);
              var rightFailed = right.Status.Has(RdUnitTestStatus.Failed);
              if (leftFailed != rightFailed)
              {
                return leftFailed ? -1 : 1;
              }

              if (left.Outdated == right.Outdated)
                return 0;
              return left.Outdated ? 1 : -1;
            })).ToList();
        }, CancellationToken.None, TaskContinuationOptions.None, threading.Tasks.Scheduler);
      }

      public Task WhenLoaded() => myWhenLoadedTask;

      public Task<RdVelriRoCoveringTestsRequestResult> GetLoadedTests(int fromIndex)
      {
        // The completion source lets every request wait on the same load and then take its own
        // slice.
        var tcs = new TaskCompletionSource<RdVelriRoCoveringTestsRequestResult>();

        WhenLoaded().ContinueWith(t =>
        {
          // An offset at or past the end returns an empty page with zero counts and no more pages.
          if (fromIndex >= myLoadedTests.Count)
          {
            tcs.SetResult(new RdVelriRoCoveringTestsRequestResult(0, 0,
              new List<RdVelriRoCoveringTest>(), false));
            return;
          }

          var failedCount = 0;
          var outdatedCount = 0;
          var tests = new List<RdVelriRoCoveringTest>();
          // With 1200 sorted tests, offset 0 gives limit 500: tests 0 to 499 and a more-pages flag
          // of true; offset 1000 gives limit 1500, so the loop stops at 1200, returns 200 tests,
          // and 1500 < 1200 makes the flag false. Failed and outdated counts cover only the
          // returned page.
          var limit = fromIndex + TestsToSendLimit;
          for (var i = fromIndex; i < Math.Min(myLoadedTests.Count, limit); i++)
          {
            var test = myLoadedTests[i];
            
            if (test.Status.Has(RdUnitTestStatus.Failed))
              failedCount++;
            if (test.Outdated)
              outdatedCount++;
            
            tests.Add(test);
          }

          tcs.SetResult(new RdVelriRoCoveringTestsRequestResult(failedCount, outdatedCount, tests, limit < myLoadedTests.Count));
        });
        
        return tcs.Task;
      }

      public void Dispose()
      {
        myLifetimeDefinition.Terminate();
      }
    }
  }
}
