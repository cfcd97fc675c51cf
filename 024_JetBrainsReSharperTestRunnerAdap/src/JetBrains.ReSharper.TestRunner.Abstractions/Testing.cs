using JetBrains.ReSharper.TestRunner.Abstractions.Objects;

namespace JetBrains.ReSharper.TestRunner.Abstractions
{
  public interface ITestDiscoverer
  {
    void DiscoverTests(TestDiscoveryRequest request, ITestDiscoverySink discoverySink);
    void AbortDiscovery();
  }

  public interface ITestExecutor
  {
    void RunTests(TestRunRequest request, ITestDiscoverySink discoverySink, ITestExecutionSink executionSink);
    void AbortRun();
  }

  /// <summary>Where an adapter reports the tests it finds.</summary>
  public interface ITestDiscoverySink
  {
    void TestsDiscovered(RemoteTask[] tasks);
  }

  /// <summary>Where an adapter reports the tests it runs.</summary>
  public interface ITestExecutionSink
  {
    void TestStarting(RemoteTask task);
    void TestFinished(RemoteTask task, string outcome, string message);
  }

  /// <summary>Initializes the data collectors that the run settings name, and gives the environment variables that the
  /// test processes need for them.</summary>
  public interface IDataCollectionManager
  {
    System.Collections.Generic.IDictionary<string, string> InitializeDataCollectors(string settingsXml);
  }
}
