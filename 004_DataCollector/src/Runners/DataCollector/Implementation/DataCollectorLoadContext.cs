/*
 * Defines the separate load context where data collectors run, named "DataCollector". Its
 * application domain is set up from the configuration file in the initialization request. The
 * current container is passed into it, so types activated there resolve from the same container.
 */
using System;
using System.IO;
using Autofac;
using JetBrains.ReSharper.TestRunner.Abstractions;
using JetBrains.ReSharper.TestRunner.Abstractions.Extensions;
using JetBrains.ReSharper.TestRunner.Abstractions.Objects.DataCollector;
using JetBrains.ReSharper.TestRunner.Extensions;
using JetBrains.ReSharper.TestRunner.Isolation;

namespace JetBrains.ReSharper.TestRunner.DataCollector.Implementation
{
  internal class DataCollectorLoadContext : LoadContext
  {
    /// <summary>
    /// The request's Config must not be null; WithConfig rejects null. Its folder becomes the
    /// domain's base directory.
    /// </summary>
    public DataCollectorLoadContext(ILifetimeScope scope, ILoadContextTracker tracker, ILogger logger, DataCollectorInitializationRequest request)
      : base("DataCollector", new WithConfig(request.Config), new InAppDomainActivationBehavior.SmuggledContainer(scope), tracker,
        logger, false)
    {
    }

    private class WithConfig : IAppDomainSetup, IDisposable
    {
      private readonly string myConfigFile;

      public WithConfig(string configFile)
      {
        myConfigFile = configFile.NotNull("configFile != null");
      }

      public AppDomainSetup Setup(string name)
      {
        // For example, a config of "C:\x\app.config" gives the base "C:\x" as a well-formed
        // directory path, with that file as the domain's configuration.
        return new AppDomainSetup
        {
          ApplicationName = name,
          ApplicationBase = Path.GetDirectoryName(myConfigFile).EnsureWellformedDirectoryPath(),
          LoaderOptimization = LoaderOptimization.MultiDomain,
          ConfigurationFile = myConfigFile,
          ShadowCopyFiles = "false" // Using string constant because AppDomainSetup.ShadowCopyFiles setter checks framework version
        };
      }

      public void Dispose()
      {
      }
    }
  }
}
