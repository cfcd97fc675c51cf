/*
 * Runs the tests of a UWP container through the test request manager. The run targets the
 * container's app recipe file. It launches its test host through a TestHostLauncher, which routes
 * the start request over the message broker, and reports progress through a TestRunEventsRegistrar
 * that shares the depot and the execution sink. The executor's cancellation token is wired to
 * cancel the run for as long as RunAll is active.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Linq;
using JetBrains.ReSharper.TestRunner.Abstractions;
using JetBrains.ReSharper.TestRunner.Abstractions.Extensions;
using JetBrains.ReSharper.TestRunner.Abstractions.Objects;
using JetBrains.ReSharper.TestRunner.Adapters.MsTest;
using Microsoft.VisualStudio.TestPlatform.Client;
using Microsoft.VisualStudio.TestPlatform.Client.RequestHelper;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Client;

namespace JetBrains.ReSharper.TestRunner.Adapters.UWP
{
    internal class UwpExecutor
    {
        private readonly IMessageBroker myMessageBroker;
        private readonly ITestRequestManager myRequestManager;
        private readonly ITestExecutionSink myExecutionSink;
        private readonly RemoteTaskDepot myDepot;
        private readonly CancellationToken myCt;
        private readonly ILogger myLogger;

        public UwpExecutor(IMessageBroker messageBroker, ITestRequestManager requestManager,
            ITestExecutionSink executionSink, RemoteTaskDepot depot,
            CancellationToken ct)
        {
            myMessageBroker = messageBroker.NotNull("messageBroker != null");
            myRequestManager = requestManager.NotNull("requestManager != null");
            myExecutionSink = executionSink.NotNull("executionSink != null");
            myDepot = depot.NotNull("depot != null");
            myLogger = Logger.GetLogger<UwpExecutor>();
            myCt = ct;
        }

        public void RunAll(TestRunRequest request)
        {
            // Registered before the check below. If the token is already cancelled, Register runs
            // the callback at once, and the check then skips starting the run.
            var registration = myCt.Register(() => myRequestManager.CancelTestRun());
            try
            {
                if (myCt.IsCancellationRequested) return;
                var telf = new TestRunEventsRegistrar(myDepot, myExecutionSink, myLogger);
                myRequestManager.RunTests(new TestRunRequestPayload
                {
                    DebuggingEnabled = false, 
                    KeepAlive = false,
                    RunSettings = request.RunSettings,
                    Sources = new[] {System.IO.Path.ChangeExtension(request.Container.Location, "build.appxrecipe")}.ToList()
                }, new TestHostLauncher(myMessageBroker), telf, new ProtocolConfig {Version = 3});
            }
            finally
            {
                // Disposing the registration stops a later cancellation from calling CancelTestRun
                // after this run has returned.
                registration.Dispose();
            }
        }
    }
}
