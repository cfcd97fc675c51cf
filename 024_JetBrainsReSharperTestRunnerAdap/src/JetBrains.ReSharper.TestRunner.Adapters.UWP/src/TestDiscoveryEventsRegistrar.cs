/*
 * Gathers the test cases from a test-platform discovery request and exposes them as one task.
 * Callers subscribe with RegisterDiscoveryEvents before discovery runs. Each discovered-tests
 * batch is appended to a shared list, and the completion event finishes the TestCases task with
 * that list. Start and completion are only logged, and discovery messages are forwarded to the
 * logger at the matching level.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using JetBrains.ReSharper.TestRunner.Abstractions;
using JetBrains.ReSharper.TestRunner.Abstractions.Extensions;
using JetBrains.ReSharper.TestRunner.Adapters.MsTest.Extensions;
using Microsoft.VisualStudio.TestPlatform.Common.Interfaces;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Client;

namespace JetBrains.ReSharper.TestRunner.Adapters.UWP
{
    internal class TestDiscoveryEventsRegistrar : ITestDiscoveryEventsRegistrar
    {
        private readonly ILogger myLogger;
        /// <summary>
        /// Accumulates every batch in arrival order; duplicates across batches are kept.
        /// </summary>
        private readonly List<TestCase> myCollectedTestCases;
        /// <summary>
        /// Completed once, by the completion handler. TestCases stays pending until then, so a
        /// caller blocking on Result waits for discovery to finish.
        /// </summary>
        private readonly TaskCompletionSource<IEnumerable<TestCase>> myTcs;

        public Task<IEnumerable<TestCase>> TestCases => myTcs.Task;

        public TestDiscoveryEventsRegistrar(ILogger logger)
        {
            myLogger = logger.NotNull("logger != null");
            myCollectedTestCases = new List<TestCase>();
            myTcs = new TaskCompletionSource<IEnumerable<TestCase>>();
        }

        public void LogWarning(string message)
        {
            Logger.Warn(myLogger, message);
        }

        public void RegisterDiscoveryEvents(IDiscoveryRequest discoveryRequest)
        {
            discoveryRequest.OnDiscoveryStart += DiscoveryRequestOnDiscoveryStart;
            discoveryRequest.OnDiscoveredTests += DiscoveryRequestOnDiscoveredTests; 
            discoveryRequest.OnDiscoveryComplete += DiscoveryRequestOnDiscoveryComplete;
            discoveryRequest.OnDiscoveryMessage += DiscoveryRequestOnDiscoveryMessage;
        }

        /// <summary>
        /// Detaches the same four handlers; without it the request keeps a reference to this
        /// registrar.
        /// </summary>
        public void UnregisterDiscoveryEvents(IDiscoveryRequest discoveryRequest)
        {
            discoveryRequest.OnDiscoveryStart -= DiscoveryRequestOnDiscoveryStart;
            discoveryRequest.OnDiscoveredTests -= DiscoveryRequestOnDiscoveredTests;
            discoveryRequest.OnDiscoveryComplete -= DiscoveryRequestOnDiscoveryComplete;
            discoveryRequest.OnDiscoveryMessage -= DiscoveryRequestOnDiscoveryMessage;
        }

        private void DiscoveryRequestOnDiscoveryStart(object sender, DiscoveryStartEventArgs e)
        {
            Logger.Debug(myLogger, "DiscoveryRequestOnDiscoveryStart");
        }

        private void DiscoveryRequestOnDiscoveredTests(object sender, DiscoveredTestsEventArgs e)
        {
            myCollectedTestCases.AddRange(e.DiscoveredTestCases);
        }

        /// <summary>
        /// Sets the result whether or not discovery was aborted, so an aborted discovery yields
        /// whatever was collected. SetResult throws if completion fires a second time.
        /// </summary>
        private void DiscoveryRequestOnDiscoveryComplete(object sender, DiscoveryCompleteEventArgs e)
        {
            Logger.Debug(myLogger, $"DiscoveryRequestOnDiscoveryComplete: TotalCount = {e.TotalCount}, IsAborted = {e.IsAborted}");
            myTcs.SetResult(myCollectedTestCases);
        }

        private void DiscoveryRequestOnDiscoveryMessage(object sender, Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging.TestRunMessageEventArgs e)
        {
            myLogger.Log(e.Level.ToLoggingLevel(), e.Message);
        }
    }
}
