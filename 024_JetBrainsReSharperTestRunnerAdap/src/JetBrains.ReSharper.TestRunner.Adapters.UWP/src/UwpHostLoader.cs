/*
 * Creates the UWP load context after checking the loader's settings. The VisualStudioDirectory
 * property must exist, be non-empty and name an existing folder, or Initialize throws
 * ArgumentException. That directory becomes the base of the new context, and the folders of the
 * loader's additional assemblies become its probing paths.
 */
using System;
using System.IO;
using System.Linq;
using JetBrains.ReSharper.TestRunner.Abstractions;
using JetBrains.ReSharper.TestRunner.Abstractions.Extensions;
using JetBrains.ReSharper.TestRunner.Abstractions.Isolation;
using JetBrains.ReSharper.TestRunner.Abstractions.Objects;
using JetBrains.ReSharper.TestRunner.Extensions;
using JetBrains.ReSharper.TestRunner.Isolation;
using JetBrains.ReSharper.TestRunner.Logging;

namespace JetBrains.ReSharper.TestRunner.Adapters.UWP
{
    public class UwpHostLoader : ITestAdapterLoadContextFactory
    {
        private readonly CustomLoader myLoader;
        private readonly IAssemblyResolver myDefaultDomainAssemblyResolver;
        private readonly IInteroperableMessageBroker myMessageBroker;

        public UwpHostLoader(CustomLoader loader, IAssemblyResolver defaultDomainAssemblyResolver,
            IInteroperableMessageBroker messageBroker)
        {
            myLoader = loader.NotNull("loader != null");
            myDefaultDomainAssemblyResolver = defaultDomainAssemblyResolver.NotNull("defaultDomainAssemblyResolver != null");
            myMessageBroker = messageBroker.NotNull("messageBroker != null");
        }

        public ITestAdapterLoadContext Initialize(TestRequest request)
        {
            // Each failing check throws with its own message: the property is missing, null or
            // empty, or points at a folder that doesn't exist.
            if (!myLoader.Properties.TryGetValue("VisualStudioDirectory", out var visualStudioDirectory)) 
                throw new ArgumentException("Property 'VisualStudioDirectory' is not set");
            if (visualStudioDirectory.IsNullOrEmpty()) throw new ArgumentException("Property 'VisualStudioDirectory' is null or empty");
            if (!Directory.Exists(visualStudioDirectory)) 
                throw new ArgumentException("Property 'VisualStudioDirectory' is set to a non-existing folder");
            // Probing paths are the directories of AdditionalAssemblies, with duplicates kept; for
            // example, lib\A.dll and lib\B.dll give lib twice. A null list gives an empty array.
            return new UwpLoadContext(myDefaultDomainAssemblyResolver, myMessageBroker, visualStudioDirectory, 
                (myLoader.AdditionalAssemblies)?.Select(Path.GetDirectoryName).ToArray() ?? new string[0],
                Logger.GetLogger<UwpLoadContext>());
        }
    }
}
