using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using JetBrains.Lifetimes;
using JetBrains.ReSharper.TestRunner.Abstractions;
using JetBrains.ReSharper.TestRunner.Abstractions.Objects;
using JetBrains.ReSharper.TestRunner.Adapters.UWP.Tasks;
using JetBrains.ReSharper.TestRunner.Implementation;
using Xunit;
using static Tests.TestRunner.DataCollectorTests;

namespace Tests.TestRunner
{
  /// <summary>The IDE's side of the test runner (010) under Mono, discovering and running tests with the UWP adapter (024).</summary>
  public sealed class TestRunnerTests : IDisposable
  {
    /// <summary>
    /// Adds passes and Subtracts fails, since 2 - 1 is 1, not 0. Helper has no [TestMethod], so
    /// discovery never reports it.
    /// </summary>
    private const string AppSource = @"namespace App
{
  using Microsoft.VisualStudio.TestTools.UnitTesting;
  [TestClass] public class CalculatorTests { [TestMethod] public void Adds() { } [TestMethod] public void Subtracts() { Assert.AreEqual(0, 2 - 1); } public void Helper() { } }
}";

    private readonly LifetimeDefinition myIde = new LifetimeDefinition();
    /// <summary>
    /// Every message the runner sends the IDE lands here in arrival order, for Next to take.
    /// </summary>
    private readonly BlockingCollection<IMessage> myMessages = new BlockingCollection<IMessage>();
    private readonly TestRunnerServer myServer;
    private readonly string myFolder = Directory.CreateTempSubdirectory("testrunner-").FullName;
    private readonly Process myRunner;
    private Process myHost;

    public TestRunnerTests()
    {
      // Each message is queued first. Only a UwpProcessStartRequest gets an answer, the id of the
      // host started for it; every other message is answered with null.
      myServer = new TestRunnerServer(myIde.Lifetime, message =>
      {
        myMessages.Add(message);
        return message is UwpProcessStartRequest start ? new UwpProcessStartResult { ProcessId = StartHost(start).Id } : null;
      });
      // started by the IDE, whose process it watches
      myRunner = StartUnderMono(Program("TestRunner32", "ReSharperTestRunner32.exe"), "--port", myServer.Port.ToString(), "--runId", "run1",
        "--parentProcessId", Environment.ProcessId.ToString());
    }

    /// <summary>
    /// Read from the test assembly's metadata. Single throws if the key is missing or given twice.
    /// </summary>
    private static string VisualStudioDirectory => typeof(TestRunnerTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
      .Single(attribute => attribute.Key == "VisualStudioDirectory").Value;

    /// <summary>The IDE starts the test host that the UWP adapter asks for.</summary>
    private Process StartHost(UwpProcessStartRequest request)
    {
      // start.Environment begins as this process's environment, so the requested variables are
      // added to it or override same-named ones.
      var start = new ProcessStartInfo(request.FileName, request.Arguments)
        { WorkingDirectory = request.WorkingDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
      foreach (var variable in request.EnvironmentVariables) start.Environment[variable.Key] = variable.Value;
      // Kept so the run test can wait for the host to end.
      return myHost = Process.Start(start);
    }

    /// <summary>
    /// Messages of other types are taken and dropped. Each wait may last ourTimeout, so a long
    /// stream of other messages can stretch the total time.
    /// </summary>
    private T Next<T>() where T : IMessage
    {
      while (true)
      {
        Assert.True(myMessages.TryTake(out var message, ourTimeout), "no " + typeof(T).Name);
        if (message is T found) return found;
      }
    }

    /// <summary>
    /// A faulted request yields its base exception's message, so tests can compare refusals as
    /// strings. A request must settle within ourTimeout.
    /// </summary>
    private object Answer(TestRequest request)
    {
      var answer = myServer.Send(request);
      Assert.True(((IAsyncResult) answer).AsyncWaitHandle.WaitOne(ourTimeout));
      return answer.IsFaulted ? answer.Exception.GetBaseException().Message : answer.Result;
    }

    /// <summary>
    /// App.dll is recompiled from AppSource on every call. Both request kinds load the UWP adapter
    /// through a custom loader that names its loader type.
    /// </summary>
    private T Request<T>(string visualStudioDirectory) where T : TestRequest, new()
    {
      File.WriteAllText(Path.Combine(myFolder, "App.cs"), AppSource);
      using (var compiler = Start("mcs", "-target:library", $"-out:{myFolder}/App.dll", $"{myFolder}/App.cs",
               $"-r:{VisualStudioDirectory}/Extensions/TestPlatform/Microsoft.VisualStudio.QualityTools.UnitTestFramework.dll"))
        AssertExits(compiler, 0);
      var request = new T
      {
        Container = new TestContainer { Location = Path.Combine(myFolder, "App.dll") },
        RunSettings = "<RunSettings><RunConfiguration /></RunSettings>",
        Loader = new CustomLoader
        {
          Assembly = Program("UwpAdapter", "JetBrains.ReSharper.TestRunner.Adapters.UWP.dll"),
          TypeName = "JetBrains.ReSharper.TestRunner.Adapters.UWP.UwpHostLoader"
        }
      };
      // A null directory leaves the property unset, and the adapter refuses that.
      if (visualStudioDirectory != null)
        request.Loader.Properties["VisualStudioDirectory"] = visualStudioDirectory;
      return request;
    }

    [Fact]
    public void DiscoversAndRunsTheTestsOfAUwpAppThroughTheAdapterItIsAskedFor()
    {
      // The answer itself is null; the discovered tests come as a separate message, with Helper
      // absent.
      Assert.Null(Answer(Request<TestDiscoveryRequest>(VisualStudioDirectory)));
      Assert.Equal(new[] { "App.CalculatorTests.Adds", "App.CalculatorTests.Subtracts" }, Next<TestsDiscoveredMessage>().Tasks.Select(task => task.TestId));

      // the run goes through the Visual Studio test platform's request manager, on the app's recipe; the IDE starts its test host
      var run = Request<TestRunRequest>(VisualStudioDirectory);
      // Only Adds is selected, yet the run still reports both tests as discovered and finished.
      run.Selection = new[] { new RemoteTask { TestId = "App.CalculatorTests.Adds" } };
      // The recipe names the manifest, and the manifest names App.dll as the application's
      // executable. Both must exist before the run is sent.
      File.WriteAllText(Path.Combine(myFolder, "App.build.appxrecipe"), "<Project><ItemGroup><AppXManifest Include=\"AppxManifest.xml\" /></ItemGroup></Project>");
      File.WriteAllText(Path.Combine(myFolder, "AppxManifest.xml"), "<Package><Applications><Application Executable=\"App.dll\" /></Applications></Package>");
      Assert.Null(Answer(run));
      Assert.Equal(2, Next<TestsDiscoveredMessage>().Tasks.Length);
      // By the time this message is taken, the server handler has already started the host it asks
      // for.
      Assert.Contains("testhost.x86.exe", Next<UwpProcessStartRequest>().Arguments);
      // The two results may come in either order, so they are keyed by test id.
      var results = new[] { Next<TestFinishedMessage>(), Next<TestFinishedMessage>() }.ToDictionary(result => result.Task.TestId);
      Assert.Equal("Passed", results["App.CalculatorTests.Adds"].Outcome);
      // The framework's message ends with a space.
      Assert.Equal("Assert.AreEqual failed. Expected:<0>. Actual:<1>. ", results["App.CalculatorTests.Subtracts"].Message);
      // the test platform ends the test host: it tells it to exit, and kills it when it is slow to (under load)
      Assert.True(myHost.WaitForExit(ourTimeout));

      // Ending the IDE lifetime closes the server, and the runner must then exit with code 0.
      myIde.Terminate();
      AssertExits(myRunner, 0);
    }

    [Fact]
    public void TheAdapterRefusesAMissingVisualStudioFolder()
    {
      // Discovery refuses an unset property, and a run refuses a folder that is never created.
      Assert.Equal("ArgumentException: Property 'VisualStudioDirectory' is not set", Answer(Request<TestDiscoveryRequest>(null)));
      Assert.Equal("ArgumentException: Property 'VisualStudioDirectory' is set to a non-existing folder",
        Answer(Request<TestRunRequest>(Path.Combine(myFolder, "VS"))));
    }

    [Fact]
    public void ExitsWithoutAServerAndPrintsItsUsageOnBadOptions()
    {
      // The server is gone, so the runner reports that and still exits with 0. ReadToEnd returns
      // only once the runner closes stderr.
      myIde.Terminate();
      Assert.Contains("No test runner server on port " + myServer.Port, myRunner.StandardError.ReadToEnd());
      AssertExits(myRunner, 0);

      // A port that is not a number prints the usage error, and the exit code is still 0.
      using var process = StartUnderMono(Program("TestRunner32", "ReSharperTestRunner32.exe"), "--port", "x");
      Assert.Contains("Option 'p, port' is defined with a bad format.", process.StandardError.ReadToEnd());
      AssertExits(process, 0);
    }

    public void Dispose()
    {
      // Terminating again is harmless when a test has already done it.
      myIde.Terminate();
      if (!myRunner.HasExited) myRunner.Kill();
    }
  }
}
