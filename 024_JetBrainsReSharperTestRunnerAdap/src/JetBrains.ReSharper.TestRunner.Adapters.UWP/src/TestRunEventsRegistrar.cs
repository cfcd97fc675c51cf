/*
 * Turns test-platform run events into per-test progress reports. A RunContext built from the depot
 * and the execution sink maps each result or active test case to its task. On every stats change,
 * finished results are reported first, and then the tests now running are marked as starting. Run
 * start and completion are only logged, while run and data-collection messages go to the logger at
 * their converted level.
 */
using JetBrains.ReSharper.TestRunner.Abstractions;
using JetBrains.ReSharper.TestRunner.Abstractions.Extensions;
using JetBrains.ReSharper.TestRunner.Adapters.MsTest;
using JetBrains.ReSharper.TestRunner.Adapters.MsTest.Extensions;
using Microsoft.VisualStudio.TestPlatform.Common.Interfaces;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Client;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging;

namespace JetBrains.ReSharper.TestRunner.Adapters.UWP
{
    internal class TestRunEventsRegistrar : ITestRunEventsRegistrar
    {
        /// <summary>
        /// Shared by all stats-change events of one run, so task lookups go through the same depot
        /// and sink.
        /// </summary>
        private readonly RunContext myRunContext;
        private readonly ILogger myLogger;

        public TestRunEventsRegistrar(RemoteTaskDepot depot, ITestExecutionSink executionSink, ILogger logger)
        {
            myRunContext = new RunContext(depot, executionSink);
            myLogger = logger.NotNull("logger != null");
        }

        public void LogWarning(string message)
        {
            Logger.Warn(myLogger, message);
        }

        /// <summary>
        /// Must be called before the run starts, or stats changes raised earlier are not seen.
        /// UnregisterTestRunEvents removes the same five handlers.
        /// </summary>
        public void RegisterTestRunEvents(Microsoft.VisualStudio.TestPlatform.ObjectModel.Client.ITestRunRequest testRunRequest)
        {
            testRunRequest.OnRunStart += TestRunRequestOnRunStart;
            testRunRequest.OnRunStatsChange += TestRunRequestOnRunStatsChange;
            testRunRequest.OnRunCompletion += TestRunRequestOnRunCompletion;
            testRunRequest.TestRunMessage += TestRunRequestOnTestRunMessage;
            testRunRequest.DataCollectionMessage += TestRunRequestOnDataCollectionMessage;
        }

        public void UnregisterTestRunEvents(Microsoft.VisualStudio.TestPlatform.ObjectModel.Client.ITestRunRequest testRunRequest)
        {
            testRunRequest.OnRunStart -= TestRunRequestOnRunStart;
            testRunRequest.OnRunStatsChange -= TestRunRequestOnRunStatsChange;
            testRunRequest.OnRunCompletion -= TestRunRequestOnRunCompletion;
            testRunRequest.TestRunMessage -= TestRunRequestOnTestRunMessage;
            testRunRequest.DataCollectionMessage -= TestRunRequestOnDataCollectionMessage;
        }

        private void TestRunRequestOnRunStart(object sender, TestRunStartEventArgs e)
        {
            Logger.Debug(myLogger, "TestRunRequestOnRunStart");
        }

        /// <summary>
        /// A single event can both finish some tests and start others. Handling NewTestResults
        /// before ActiveTests keeps that order within the batch.
        /// </summary>
        private void TestRunRequestOnRunStatsChange(object sender, TestRunChangedEventArgs e)
        {
            foreach (var testResult in e.NewTestResults)
                myRunContext.GetTask(testResult).Finished(testResult);
            foreach (var testCase in e.ActiveTests)
                myRunContext.GetTask(testCase).Starting();
        }

        private void TestRunRequestOnRunCompletion(object sender, TestRunCompleteEventArgs e)
        {
            Logger.Debug(myLogger, "TestRunRequestOnRunCompletion");
        }

        /// <summary>
        /// Run messages and data-collection messages share this level conversion, so both appear in
        /// the same log with comparable levels.
        /// </summary>
        private void TestRunRequestOnTestRunMessage(object sender, TestRunMessageEventArgs e)
        {
            myLogger.Log(e.Level.ToLoggingLevel(), e.Message);
        }

        private void TestRunRequestOnDataCollectionMessage(object sender, DataCollectionMessageEventArgs e)
        {
            myLogger.Log(e.Level.ToLoggingLevel(), e.Message);
        }
    }
}
