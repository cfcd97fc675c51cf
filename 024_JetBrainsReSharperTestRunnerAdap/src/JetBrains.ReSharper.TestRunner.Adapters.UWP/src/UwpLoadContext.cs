/*
 * Hosts UWP test runners in a separate AppDomain rooted at the Visual Studio directory. The
 * constructor builds the domain and installs an assembly resolver there over the runner, test
 * platform and probing directories. It also makes the default domain resolve relative to the same
 * probing paths. Discoverers and executors are both UwpRunner instances, created inside the domain
 * around a marshaled wrapper of the message broker. Unload and every Create overload throw
 * NotSupportedException, and Dispose only removes the default-domain registration.
 */
using System;
using System.IO;
using JetBrains.ReSharper.TestRunner.Abstractions;
using JetBrains.ReSharper.TestRunner.Abstractions.Extensions;
using JetBrains.ReSharper.TestRunner.Abstractions.Isolation;
using JetBrains.ReSharper.TestRunner.Extensions;
using JetBrains.ReSharper.TestRunner.Isolation;
using JetBrains.ReSharper.TestRunner.Logging;

namespace JetBrains.ReSharper.TestRunner.Adapters.UWP
{
    internal class UwpLoadContext : ITestAdapterLoadContext
    {
        private readonly IInteroperableMessageBroker myMessageBroker;
        private readonly AppDomain myDomain;
        /// <summary>
        /// Handle returned by ResolveRelativeTo on the default-domain resolver. It is cleared in
        /// Dispose, so a second Dispose does nothing.
        /// </summary>
        private IDisposable myRegistration;

        public IAssemblyResolver AssemblyResolver { get; }
        public string Name => "UWP Loader";
        public bool IsCollectible => false;
        
        public UwpLoadContext(IAssemblyResolver defaultDomainAssemblyResolver,
            IInteroperableMessageBroker messageBroker,
            string vsDirectory, string[] probingPaths, ILogger logger)
        {
            myMessageBroker = messageBroker.NotNull("messageBroker != null");
            
            // The domain reuses the current evidence and target framework name. Shadow copying is
            // off, so assemblies load from their folders directly.
            myDomain = AppDomain.CreateDomain(Name, AppDomain.CurrentDomain.Evidence, new AppDomainSetup()
            {
                ApplicationName = Name, 
                ApplicationBase = vsDirectory,
                LoaderOptimization = LoaderOptimization.MultiDomain,
                ShadowCopyFiles = "false",
                TargetFrameworkName = AppDomain.CurrentDomain.SetupInformation.TargetFrameworkName
            });

            // This first loader only registers its own assembly and the one defining ILogger in
            // the new domain, then is disposed. The second loader, given a logger proxy, is kept
            // as the resolver.
            using (var assemblyLoader = myDomain.CreateAndUnwrapFrom<Isolation.AssemblyLoader>())
            {
                assemblyLoader.RegisterAssemblyOf<Isolation.AssemblyLoader>();
                assemblyLoader.RegisterAssemblyOf<ILogger>();
                AssemblyResolver = myDomain.CreateAndUnwrapFrom<Isolation.AssemblyLoader>(new LoggerProxy(logger))
                    .RegisterPathOf<Isolation.AssemblyLoader>().RegisterPathOf<UwpRunner>()
                    .RegisterPath(Environment.CurrentDirectory)
                    .RegisterPath(Path.Combine(vsDirectory, "Extensions", "TestPlatform"))
                    .RegisterPaths(probingPaths);
                myRegistration = defaultDomainAssemblyResolver.ResolveRelativeTo(probingPaths);
            }
            
            Logger.Factory.Setup(myDomain);
        }

        public ITestDiscoverer InitializeTestDiscoverer()
        {
            return InitializeRunner();
        }

        public ITestExecutor InitializeTestExecutor()
        {
            return InitializeRunner();
        }
        
        /// <summary>
        /// Each call creates a new broker wrapper and a new runner in the domain, so a discoverer
        /// and an executor from the same context don't share an instance.
        /// </summary>
        private UwpRunner InitializeRunner()
        {
            var marshaledBroker = myDomain.CreateAndUnwrapFrom<MarshaledMessageBroker>(myMessageBroker);
            var runner = myDomain.CreateAndUnwrapFrom<UwpRunner>(marshaledBroker);
            return runner;
        }
        
        public void Unload()
        {
            throw new NotSupportedException();
        }

        public object Create<T1>(Type type, T1 p1)
        {
            throw new NotSupportedException();
        }

        public object Create<T1, T2>(Type type, T1 p1, T2 p2)
        {
            throw new NotSupportedException();
        }

        public object Create<T1, T2, T3>(Type type, T1 p1, T2 p2, T3 p3)
        {
            throw new NotSupportedException();
        }

        public object Create(Type type, params object[] args)
        {
            throw new NotSupportedException();
        }

        public void Dispose()
        {
            myRegistration?.Dispose();
            myRegistration = null;
        }
    }
}
