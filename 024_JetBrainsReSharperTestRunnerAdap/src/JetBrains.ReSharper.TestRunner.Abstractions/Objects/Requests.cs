using System;
using System.Collections.Generic;

namespace JetBrains.ReSharper.TestRunner.Abstractions.Objects
{
  /// <summary>What the IDE asks of the test runner for one test container.</summary>
  [Serializable]
  public abstract class TestRequest : IMessage
  {
    public TestContainer Container { get; set; }
    public string RunSettings { get; set; }
    public CustomLoader Loader { get; set; }
  }

  [Serializable]
  public class TestDiscoveryRequest : TestRequest
  {
  }

  [Serializable]
  public class TestRunRequest : TestRequest
  {
    public RemoteTask[] Selection { get; set; }
  }

  [Serializable]
  public class TestContainer
  {
    public string Location { get; set; }
  }

  /// <summary>The adapter that serves a request: its assembly, the type that creates its load context, and its settings.</summary>
  [Serializable]
  public class CustomLoader
  {
    public string Assembly { get; set; }
    public string TypeName { get; set; }
    public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
    public string[] AdditionalAssemblies { get; set; }
  }

  /// <summary>A test as the IDE and the test runner both know it.</summary>
  [Serializable]
  public class RemoteTask : IAutoRegisterInProtocol
  {
    public string TestId { get; set; }
  }
}
