using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using JetBrains.Lifetimes;
using JetBrains.ReSharper.TestRunner.Abstractions;
using JetBrains.ReSharper.TestRunner.Abstractions.Objects.DataCollector;
using JetBrains.ReSharper.TestRunner.Implementation;
using Xunit;

namespace Tests.TestRunner
{
  /// <summary>The IDE's side of the DataCollector process (004), which runs under Mono.</summary>
  public sealed class DataCollectorTests : IDisposable
  {
    /// <summary>
    /// The collector reports its domain name and its configuration text as environment variables.
    /// </summary>
    private const string CollectorSource = @"using System; using System.Collections.Generic; using System.Xml;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.DataCollection;
public class SampleCollector : DataCollector, ITestExecutionEnvironmentSpecifier
{
  private string mySetting;
  public override void Initialize(XmlElement configuration, DataCollectionEvents events, DataCollectionSink sink, DataCollectionLogger logger, DataCollectionEnvironmentContext context)
  { mySetting = configuration.InnerText; }
  public IEnumerable<KeyValuePair<string, string>> GetTestExecutionEnvironmentVariables()
  { return new[] { new KeyValuePair<string, string>(""COLLECTOR_DOMAIN"", AppDomain.CurrentDomain.FriendlyName), new KeyValuePair<string, string>(""COLLECTOR_SETTING"", mySetting) }; }
}";

    /// <summary>
    /// Two minutes leaves room for Mono startup and for the mcs compile.
    /// </summary>
    internal static readonly TimeSpan ourTimeout = TimeSpan.FromMinutes(2);

    private readonly LifetimeDefinition myIde = new LifetimeDefinition();
    private readonly BlockingCollection<LogMessage> myLogs = new BlockingCollection<LogMessage>();
    private readonly TestRunnerServer myServer;
    private readonly string myFolder = Directory.CreateTempSubdirectory("datacollector-").FullName;

    public DataCollectorTests()
    {
      // Only log messages are kept, and every incoming message is answered with null.
      myServer = new TestRunnerServer(myIde.Lifetime, message =>
      {
        if (message is LogMessage log) myLogs.Add(log);
        return null;
      });
    }

    /// <summary>
    /// Walks up to the folder with Plugins.sln, then picks the built program for the test's
    /// configuration and the given framework, net48 by default.
    /// </summary>
    internal static string Program(string folder, string exe, string framework = "net48")
    {
      var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)); // tests/bin/<Configuration>/net10.0
      var root = bin;
      while (!File.Exists(Path.Combine(root.FullName, "Plugins.sln")))
        root = root.Parent;
      return Path.Combine(root.FullName, "build", folder, "bin", bin.Parent.Name, framework, exe);
    }

    private static string DataCollectorExe => Program("DataCollector", "JetBrains.ReSharper.TestRunner.DataCollector.exe");

    internal static Process StartUnderMono(string exe, params string[] args) => Start("mono", new[] { exe }.Concat(args).ToArray());

    internal static Process Start(string program, params string[] args)
    {
      var start = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
      foreach (var arg in args) start.ArgumentList.Add(arg);
      return Process.Start(start);
    }

    /// <summary>
    /// Fails if no answer arrives within the timeout. The cast throws if the answer has another
    /// type.
    /// </summary>
    private T Answer<T>(IMessage message) where T : class
    {
      var answer = myServer.Send(message);
      Assert.True(answer.Wait(ourTimeout), "no answer to " + message.GetType().Name);
      return (T) answer.Result;
    }

    /// <summary>
    /// Logs that don't contain the text are discarded. Each take waits the full timeout before
    /// failing.
    /// </summary>
    private void WaitForLog(string text)
    {
      while (true)
      {
        Assert.True(myLogs.TryTake(out var log, ourTimeout), "no log " + text);
        if (log.Text.Contains(text)) return;
      }
    }

    /// <summary>
    /// Both streams are drained asynchronously before waiting, so the child is never blocked on a
    /// pipe. On a mismatch, its output becomes the assert message.
    /// </summary>
    internal static void AssertExits(Process process, int exitCode)
    {
      var output = process.StandardOutput.ReadToEndAsync();
      var errors = process.StandardError.ReadToEndAsync();
      Assert.True(process.WaitForExit(ourTimeout));
      Assert.True(exitCode == process.ExitCode, output.Result + errors.Result);
    }

    [Fact]
    public void InitializesTheCollectorsOfTheRunSettingsInTheirDomainAndEndsOnTheFinalizeMessage()
    {
      var visualStudio = Path.Combine(myFolder, "VS");
      // The collectors go in PrivateAssemblies/DataCollectors, and Extensions/TestPlatform must
      // exist as well; the next test shows that a missing one is logged.
      var collectors = Directory.CreateDirectory(Path.Combine(visualStudio, "PrivateAssemblies", "DataCollectors")).FullName;
      Directory.CreateDirectory(Path.Combine(visualStudio, "Extensions", "TestPlatform"));
      File.WriteAllText(Path.Combine(myFolder, "SampleCollector.cs"), CollectorSource);
      // The collector is compiled against the object model DLL shipped next to the DataCollector
      // exe.
      using (var compiler = Start("mcs", "-target:library", $"-out:{collectors}/SampleCollector.dll",
               $"-r:{Path.GetDirectoryName(DataCollectorExe)}/Microsoft.VisualStudio.TestPlatform.ObjectModel.dll", $"{myFolder}/SampleCollector.cs"))
        AssertExits(compiler, 0);
      var config = Path.Combine(visualStudio, "datacollector.config");
      File.WriteAllText(config, "<configuration />");
      using var process = StartUnderMono(DataCollectorExe, "--port", myServer.Port.ToString(), "--runId", "run1");

      var result = Answer<DataCollectorInitializationResult>(new DataCollectorInitializationRequest
      {
        VisualStudioDirectory = visualStudio,
        Config = config,
        RunSettings = @"<RunSettings><DataCollectionRunSettings><DataCollectors>
            <DataCollector friendlyName=""Sample"" assemblyQualifiedName=""SampleCollector, SampleCollector""><Configuration>On</Configuration></DataCollector>
            <DataCollector friendlyName=""Off"" assemblyQualifiedName=""Missing, Missing"" enabled=""false"" />
          </DataCollectors></DataCollectionRunSettings></RunSettings>"
      });

      // The collector runs in a domain named DataCollector.
      Assert.Equal("DataCollector", result.EnvironmentVariables["COLLECTOR_DOMAIN"]);
      Assert.Equal("On", result.EnvironmentVariables["COLLECTOR_SETTING"]);
      WaitForLog("Initialized data collector Sample");
      // The finalize message is answered with null, after which the process must exit with 0.
      Assert.Null(Answer<object>(new DataCollectorFinalizeMessage()));
      AssertExits(process, 0);
    }

    [Fact]
    public void MissingVisualStudioFoldersGiveNoEnvironmentAndAreLoggedWhileTheParentProcessLives()
    {
      // Only DataCollectors exists under myFolder. The first request points at myFolder/Missing,
      // so DataCollectors is missing there; the second points at myFolder, where only
      // Extensions/TestPlatform is missing.
      Directory.CreateDirectory(Path.Combine(myFolder, "PrivateAssemblies", "DataCollectors"));
      using var parent = Process.Start(new ProcessStartInfo("cat") { RedirectStandardInput = true }); // lives until its input ends
      using var process = StartUnderMono(DataCollectorExe, "--port", myServer.Port.ToString(), "--runId", "run2", "--parentProcessId", parent.Id.ToString());

      foreach (var missing in new[] { Path.Combine(myFolder, "Missing", "PrivateAssemblies", "DataCollectors"), Path.Combine(myFolder, "Extensions", "TestPlatform") })
      {
        // The Visual Studio folder is two levels above the missing path, for example
        // myFolder/Missing/PrivateAssemblies/DataCollectors gives myFolder/Missing.
        var result = Answer<DataCollectorInitializationResult>(new DataCollectorInitializationRequest
          { VisualStudioDirectory = Path.GetDirectoryName(Path.GetDirectoryName(missing)), Config = "unused.config", RunSettings = "<RunSettings />" });
        Assert.Empty(result.EnvironmentVariables);
        WaitForLog("Cannot instantiate data collectors. Directory does not exist: " + missing);
      }
      // it ends with its parent
      parent.StandardInput.Close();
      AssertExits(process, 0);
    }

    [Fact]
    public void ExitsWhenNoServerConnectsAndPrintsItsUsageOnBadOptions()
    {
      // Binding port 0 yields a free port; stopping the listener leaves nothing listening on it.
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      var port = ((IPEndPoint) listener.LocalEndpoint).Port;
      listener.Stop();
      using (var process = StartUnderMono(DataCollectorExe, "--port", port.ToString(), "--runId", "run3"))
        AssertExits(process, 14942209 & 0xFF);

      using (var process = StartUnderMono(DataCollectorExe, "--runId", "run4"))
      {
        // Both streams are read because it isn't assumed which one gets the usage text. Even with
        // a bad option, the exit code stays 0.
        Assert.Contains("Required option 'p, port' is missing.", process.StandardError.ReadToEnd() + process.StandardOutput.ReadToEnd());
        AssertExits(process, 0);
      }
    }

    public void Dispose() => myIde.Terminate();
  }
}
