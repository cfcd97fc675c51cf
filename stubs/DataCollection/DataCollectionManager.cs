// Stand-in for the hosting of Visual Studio's data collectors in the DataCollector process (not here): the manager
// creates, through the factory, each enabled collector that the run settings name by assembly-qualified name (its
// assembly resolved from the directories the load context registers), initializes it with its configuration, and
// gathers the environment variables that the collectors want for the test processes.
using System;
using System.Collections.Generic;
using System.Xml;
using JetBrains.ReSharper.TestRunner.Abstractions;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.DataCollection;
using TestPlatformDataCollector = Microsoft.VisualStudio.TestPlatform.ObjectModel.DataCollection.DataCollector;

namespace JetBrains.ReSharper.TestRunner.DataCollector.Implementation
{
  public interface IDataCollectorFactory
  {
    TestPlatformDataCollector Create(string assemblyQualifiedName);
  }

  internal sealed class DataCollectorFactory : IDataCollectorFactory
  {
    public TestPlatformDataCollector Create(string assemblyQualifiedName) =>
      (TestPlatformDataCollector) Activator.CreateInstance(Type.GetType(assemblyQualifiedName, true));
  }

  internal sealed class DataCollectionManager : IDataCollectionManager
  {
    private readonly IDataCollectorFactory myFactory;
    private readonly ILogger myLogger;
    private readonly List<TestPlatformDataCollector> myCollectors = new List<TestPlatformDataCollector>();

    public DataCollectionManager(IDataCollectorFactory factory, ILogger logger)
    {
      myFactory = factory;
      myLogger = logger;
    }

    public IDictionary<string, string> InitializeDataCollectors(string settingsXml)
    {
      var settings = new XmlDocument();
      settings.LoadXml(settingsXml);
      var variables = new Dictionary<string, string>();
      foreach (XmlElement element in settings.SelectNodes("/RunSettings/DataCollectionRunSettings/DataCollectors/DataCollector"))
      {
        if (element.GetAttribute("enabled") == "false") continue;
        var collector = myFactory.Create(element.GetAttribute("assemblyQualifiedName"));
        var context = new SessionContext();
        collector.Initialize(element["Configuration"], new Events(), new Sink(), new CollectionLogger(myLogger),
          new DataCollectionEnvironmentContext(context));
        myCollectors.Add(collector);
        myLogger.Info("Initialized data collector " + element.GetAttribute("friendlyName"));
        if (collector is ITestExecutionEnvironmentSpecifier specifier)
          foreach (var variable in specifier.GetTestExecutionEnvironmentVariables())
            variables[variable.Key] = variable.Value;
      }
      return variables;
    }

    private sealed class SessionContext : DataCollectionContext
    {
      public SessionContext() : base(new SessionId(Guid.NewGuid()))
      {
      }
    }

    /// <summary>
    /// Handlers are dropped here, so collectors never get session, test case or host launch events;
    /// the test platform's host raises them.
    /// </summary>
    private sealed class Events : DataCollectionEvents
    {
      public override event EventHandler<SessionStartEventArgs> SessionStart { add { } remove { } }
      public override event EventHandler<SessionEndEventArgs> SessionEnd { add { } remove { } }
      public override event EventHandler<TestCaseStartEventArgs> TestCaseStart { add { } remove { } }
      public override event EventHandler<TestCaseEndEventArgs> TestCaseEnd { add { } remove { } }
      public override event EventHandler<TestHostLaunchedEventArgs> TestHostLaunched { add { } remove { } }
    }

    private sealed class Sink : DataCollectionSink
    {
      public override event System.ComponentModel.AsyncCompletedEventHandler SendFileCompleted { add { } remove { } }
      /// <summary>
      /// Files sent are dropped and SendFileCompleted never fires; the test platform's sink passes
      /// them on as attachments.
      /// </summary>
      public override void SendFileAsync(FileTransferInformation fileTransferInformation) { }
    }

    private sealed class CollectionLogger : DataCollectionLogger
    {
      private readonly ILogger myLogger;

      public CollectionLogger(ILogger logger)
      {
        myLogger = logger;
      }

      public override void LogError(DataCollectionContext context, string text) => myLogger.Error(text);
      public override void LogError(DataCollectionContext context, string text, Exception exception) => myLogger.Error(exception, text);
      public override void LogWarning(DataCollectionContext context, string text) => myLogger.Warn(text);
    }
  }
}
