/*
 * Starts the test host for a UWP run by asking the message broker to launch the process, so the
 * host is started elsewhere and only its process id comes back to the test platform.
 */
using JetBrains.ReSharper.TestRunner.Abstractions;
using JetBrains.ReSharper.TestRunner.Adapters.UWP.Tasks;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Client.Interfaces;
using System.Threading;

namespace JetBrains.ReSharper.TestRunner.Adapters.UWP
{
    internal class TestHostLauncher : ITestHostLauncher
    {
        private readonly IMessageBroker myMessageBroker;

        /// <summary>
        /// Always true; the launcher reports debug mode however the run was configured.
        /// </summary>
        public bool IsDebug => true;

        public TestHostLauncher(IMessageBroker messageBroker)
        {
            myMessageBroker = messageBroker;
        }

        public int LaunchTestHost(TestProcessStartInfo defaultTestHostStartInfo)
        {
            return LaunchTestHost(defaultTestHostStartInfo, CancellationToken.None);
        }

        /// <summary>
        /// Copies the five start-info fields into a UwpProcessStartRequest, blocks on the broker's
        /// reply and returns its ProcessId; the cancellation token isn't passed on.
        /// </summary>
        public int LaunchTestHost(TestProcessStartInfo startInfo, CancellationToken cancellationToken)
        {
            var result = myMessageBroker.SendMessage(new UwpProcessStartRequest()
            {
                Arguments = startInfo.Arguments,
                WorkingDirectory = startInfo.WorkingDirectory,
                FileName = startInfo.FileName,
                CustomProperties = startInfo.CustomProperties,
                EnvironmentVariables = startInfo.EnvironmentVariables
            }).Result;
            return result.ProcessId;
        }
    }
}
