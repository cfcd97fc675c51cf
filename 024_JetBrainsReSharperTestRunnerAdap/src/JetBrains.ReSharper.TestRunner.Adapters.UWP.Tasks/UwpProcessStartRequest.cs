using System;
using System.Collections.Generic;
using JetBrains.ReSharper.TestRunner.Abstractions;

namespace JetBrains.ReSharper.TestRunner.Adapters.UWP.Tasks
{
  /// <summary>Asks the IDE to start the UWP test host, which only it can deploy and launch.</summary>
  [Serializable]
  public class UwpProcessStartRequest : IMessage<UwpProcessStartResult>
  {
    public string FileName { get; set; }
    public string Arguments { get; set; }
    public string WorkingDirectory { get; set; }
    public IDictionary<string, string> EnvironmentVariables { get; set; }
    public IDictionary<string, string> CustomProperties { get; set; }
  }

  [Serializable]
  public class UwpProcessStartResult : IAutoRegisterInProtocol
  {
    public int ProcessId { get; set; }
  }
}
