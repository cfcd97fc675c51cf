using System;
using System.Collections.Generic;

namespace JetBrains.ReSharper.TestRunner.Abstractions.Objects.DataCollector
{
  /// <summary>Asks the DataCollector process to initialize Visual Studio's data collectors that the run settings name.</summary>
  [Serializable]
  public class DataCollectorInitializationRequest : IMessage<DataCollectorInitializationResult>
  {
    public string VisualStudioDirectory { get; set; }

    /// <summary>The configuration file of the data collectors' application domain.</summary>
    public string Config { get; set; }

    public string RunSettings { get; set; }
  }

  /// <summary>The environment variables that the test processes need for the data collectors.</summary>
  [Serializable]
  public class DataCollectorInitializationResult : IAutoRegisterInProtocol
  {
    public DataCollectorInitializationResult(IDictionary<string, string> environmentVariables)
    {
      EnvironmentVariables = environmentVariables;
    }

    public IDictionary<string, string> EnvironmentVariables { get; }
  }

  /// <summary>Ends the DataCollector process.</summary>
  [Serializable]
  public class DataCollectorFinalizeMessage : IMessage
  {
  }
}
