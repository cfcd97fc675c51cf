/*
 * Bridges UWP tests to the runner's discovery and execution interfaces. Discovery reports through
 * a Discoverer with an empty task depot. A run builds a vstest.console request manager by
 * reflection and a depot from the selection, then discovers and executes with both, in that order.
 * The abort methods cancel the per-phase token sources.
 */
namespace JetBrains.ReSharper.TestRunner.Adapters.UWP
{
  using System;
  using System.Threading;
  using Abstractions;
  using Abstractions.Extensions;
  using Abstractions.Objects;
  using MsTest;

  public class UwpRunner : LongLivedMarshalByRefObject, ITestDiscoverer, ITestExecutor
  {
    private readonly IMessageBroker myMessageBroker;
    private readonly ILogger myLogger;
    private readonly CancellationTokenSource myDiscoveryCts;
    private readonly CancellationTokenSource myExecutionCts;

    public UwpRunner()
    {
    }

    public UwpRunner(IMessageBroker messageBroker)
    {
      myMessageBroker = messageBroker.NotNull("messageBroker != null");
      myLogger = Logger.GetLogger<UwpRunner>();
      myDiscoveryCts = new CancellationTokenSource();
      myExecutionCts = new CancellationTokenSource();
    }

    public void DiscoverTests(TestDiscoveryRequest request, ITestDiscoverySink discoverySink)
    {
      myLogger.Info("Exploration started");

      // The depot starts with no remote tasks, so discovery works from the request alone.
      new Discoverer(discoverySink, new RemoteTaskDepot(new RemoteTask[0])).ReportAll((TestRequest) request);

      myLogger.Info("Exploration completed");
    }

    public void AbortDiscovery()
    {
      myDiscoveryCts.Cancel();
    }

    public void RunTests(TestRunRequest request, ITestDiscoverySink discoverySink, ITestExecutionSink executionSink)
    {
      myLogger.Info("Execution started");

      // Type.GetType returns null if the vstest.console assembly cannot be resolved, and
      // CreateInstance then throws.
      var taskManager = (Microsoft.VisualStudio.TestPlatform.Client.RequestHelper.ITestRequestManager)
        Activator.CreateInstance(Type.GetType("Microsoft.VisualStudio.TestPlatform.CommandLine.TestPlatformHelpers.TestRequestManager, vstest.console"));
      var remoteTaskDepot = new RemoteTaskDepot(request.Selection);

      // Cancellation is checked only once here, so an abort after this point reaches the run only
      // through the token passed to UwpExecutor.
      if (myExecutionCts.IsCancellationRequested)
        return;

      // Discovery and execution share one depot and request manager.
      new UwpDiscoverer(taskManager, discoverySink, remoteTaskDepot).ReportAll(request);
      new UwpExecutor(myMessageBroker, taskManager, executionSink, remoteTaskDepot, myExecutionCts.Token).RunAll(request);

      myLogger.Info("Execution completed");
    }

    public void AbortRun()
    {
      myExecutionCts.Cancel();
    }
  }
}
