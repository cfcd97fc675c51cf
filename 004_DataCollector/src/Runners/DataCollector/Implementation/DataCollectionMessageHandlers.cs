/*
 * Serves two server messages. An initialization request checks for data-collector directories
 * under the given Visual Studio directory, creates a separate load context and initializes the
 * collectors inside it. A finalize message releases the thread blocked in WaitForFinish, which
 * lets the process shut down. A missing required directory gives an empty result rather than an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Threading;
using JetBrains.Diagnostics;
using JetBrains.ReSharper.TestRunner.Abstractions;
using JetBrains.ReSharper.TestRunner.Abstractions.Isolation;
using JetBrains.ReSharper.TestRunner.Abstractions.Objects.DataCollector;
using JetBrains.ReSharper.TestRunner.Extensions;

namespace JetBrains.ReSharper.TestRunner.DataCollector.Implementation
{
  internal class DataCollectionMessageHandlers :
    IMessageHandler<DataCollectorInitializationRequest,
      DataCollectorInitializationResult>, IMessageHandlerMarker, IMessageHandler<DataCollectorFinalizeMessage>
  {
    /// <summary>
    /// Supplied by the container; each call builds a new load context configured from the request.
    /// </summary>
    private readonly Func<DataCollectorInitializationRequest, DataCollectorLoadContext> myCtxFactory;
    private readonly IAssemblyResolver myAssemblyResolver;
    /// <summary>
    /// Starts unset; once set by the finalize message, it stays set, so any later WaitForFinish
    /// returns at once.
    /// </summary>
    private readonly ManualResetEventSlim myEvt;
    private readonly ILogger myLogger;

    public DataCollectionMessageHandlers(Func<DataCollectorInitializationRequest, DataCollectorLoadContext> ctxFactory, IAssemblyResolver assemblyResolver, ILogger logger)
    {
      myCtxFactory = ctxFactory.NotNull("ctxFactory != null");
      myAssemblyResolver = assemblyResolver.NotNull("assemblyResolver != null");
      myLogger = logger.NotNull("logger != null");

      myEvt = new ManualResetEventSlim(false);
    }

    public DataCollectorInitializationResult Execute(DataCollectorInitializationRequest request)
    {
      // For example, a directory of "C:\VS" gives "C:\VS\PrivateAssemblies\DataCollectors". Both
      // this path and TestPlatform are required.
      var rootDir = Path.Combine(request.VisualStudioDirectory, "PrivateAssemblies", "DataCollectors");
      if (!Directory.Exists(rootDir))
      {
        myLogger.Error("Cannot instantiate data collectors. Directory does not exist: " + rootDir);
        return new DataCollectorInitializationResult(new Dictionary<string, string>());
      }

      var testPlatformDir = Path.Combine(request.VisualStudioDirectory, "Extensions", "TestPlatform");
      if (!Directory.Exists(testPlatformDir))
      {
        myLogger.Error("Cannot instantiate data collectors. Directory does not exist: " + testPlatformDir);
        return new DataCollectorInitializationResult(new Dictionary<string, string>());
      }

      var extensionDir = Path.Combine(testPlatformDir, "Extensions");
      if (!Directory.Exists(extensionDir))
      {
        // Only logged; the extension directory is still registered for resolution below even when
        // it does not exist.
        myLogger.Info("Directory does not exist: " + extensionDir);
      }

      var ctx = myCtxFactory(request); // Do not Dispose, as it triggers unload of new domain.
      // The same three directories are registered with both this resolver and the context's
      // resolver, so assemblies load from them on either side. All six registrations are undone
      // when the call returns.
      using (myAssemblyResolver.ResolveRelativeTo(testPlatformDir))
      using (myAssemblyResolver.ResolveRelativeTo(extensionDir))
      using (myAssemblyResolver.ResolveRelativeTo(rootDir))
      using (ctx.AssemblyResolver.ResolveRelativeTo(testPlatformDir))
      using (ctx.AssemblyResolver.ResolveRelativeTo(extensionDir))
      using (ctx.AssemblyResolver.ResolveRelativeTo(rootDir))
      {
        // Creates the activator inside the load context and runs it there, so the collectors load
        // in that context. Only the result crosses back.
        return ctx.RunInContext<DataCollectorInLoadContextActivator, DataCollectorInitializationResult>(x => x.Run(request));
      }
    }


    private class DataCollectorInLoadContextActivator : LongLivedMarshalByRefObject
    {
      private readonly IDataCollectionManager myDataCollectionManager;

      public DataCollectorInLoadContextActivator(IDataCollectionManager dataCollectionManager)
      {
        myDataCollectionManager = dataCollectionManager.NotNull("dataCollectionManager != null");
      }

      public DataCollectorInitializationResult Run(DataCollectorInitializationRequest request)
      {
        // The manager is resolved inside the load context and initializes collectors from the
        // request's run settings; its returned map becomes the result.
        return new DataCollectorInitializationResult(myDataCollectionManager.InitializeDataCollectors(request.RunSettings));
      }
    }

    public void Execute(DataCollectorFinalizeMessage message)
    {
      // Releases Run in Application, which disposes the Protocol scope and ends the process's main
      // work.
      myEvt.Set();
    }

    public void WaitForFinish()
    {
      myEvt.Wait();
    }
  }
}
