/*
 * Discovers the tests of a UWP container through the test request manager and forwards them to the
 * discovery sink. Discovery runs against the container's app recipe file, and a registrar collects
 * the test cases it finds. RemoteTaskBuilder then turns those cases, using the shared depot, into
 * remote tasks, which are sent in one call.
 */
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using JetBrains.ReSharper.TestRunner.Abstractions;
using JetBrains.ReSharper.TestRunner.Abstractions.Extensions;
using JetBrains.ReSharper.TestRunner.Abstractions.Objects;
using JetBrains.ReSharper.TestRunner.Adapters.MsTest;
using Microsoft.VisualStudio.TestPlatform.Client;
using Microsoft.VisualStudio.TestPlatform.Client.RequestHelper;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Client;

namespace JetBrains.ReSharper.TestRunner.Adapters.UWP
{
    internal class UwpDiscoverer
    {
        private readonly ITestRequestManager myTestRequestManager;
        private readonly ITestDiscoverySink myDiscoverySink;
        private readonly RemoteTaskDepot myDepot;
        private readonly ILogger myLogger;

        public UwpDiscoverer(ITestRequestManager testRequestManager,
            ITestDiscoverySink discoverySink, RemoteTaskDepot depot)
        {
            myTestRequestManager = testRequestManager.NotNull("testRequestManager != null");
            myDiscoverySink = discoverySink.NotNull("discoverySink != null");
            myDepot = depot.NotNull("depot != null");
            myLogger = Logger.GetLogger<UwpDiscoverer>();
        }

        public void ReportAll(TestRunRequest request)
        {
            var telf = new TestDiscoveryEventsRegistrar(myLogger);
            // The source is the container path with its extension swapped; for example,
            // bin\Tests.dll becomes bin\Tests.build.appxrecipe.
            myTestRequestManager.DiscoverTests(new DiscoveryRequestPayload
            {
                RunSettings = request.RunSettings,
                Sources = new[]
                {
                    Path.ChangeExtension(request.Container.Location, "build.appxrecipe")
                }.ToList()
            }, telf, new ProtocolConfig { Version = 3});

            var remoteTaskBuilder = new RemoteTaskBuilder(myDepot, myLogger);
            // Result blocks until the registrar's completion handler fires, so this call waits for
            // discovery to finish.
            var remoteTasks = remoteTaskBuilder.GetRemoteTasks(telf.TestCases.Result);

            // When there are no tasks, the sink is not called at all.
            if (remoteTasks.Any())
            {
                Logger.Debug(myLogger, "Sending discovery results to server...");
                myDiscoverySink.TestsDiscovered(remoteTasks.ToArray());
            }
        }
    }
}
