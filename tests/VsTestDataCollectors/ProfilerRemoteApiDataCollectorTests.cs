using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using JetBrains.Common.UnitTesting.VsTestDataCollectors;
using Xunit;

namespace Tests.VsTestDataCollectors
{
  public class ProfilerRemoteApiDataCollectorTests
  {
    // `dotnet test` of Sample/ with run settings naming the collector; a core on a loopback port records what it is sent.
    // Each test's name comes in either order; a core's error alert fails the run, a warning does not.
    [Theory]
    [InlineData(ProfilerRemoteApiDataCollector.Mode.Coverage, "Warning", 0,
      "Start {0}|Start Auxiliary|Start {1}|Stop Destroy|Close")]
    [InlineData(ProfilerRemoteApiDataCollector.Mode.Performance, "Error", 1,
      "Start|Stop Coverage, Performance|Start|Stop Destroy|Close")]
    public async Task CollectorTellsTheCoreToMeasureEachTest(ProfilerRemoteApiDataCollector.Mode mode, string severity,
      int exitCode, string sequence)
    {
      // Port 0 lets the system pick a free port. The run settings pass it to the collector as
      // RemoteApiPort.
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      // The fake core takes one connection and sends its state and alert at once. It records every
      // line until the collector closes the connection, joining the lines with "|".
      var core = Task.Run(async () =>
      {
        using var client = await listener.AcceptTcpClientAsync();
        var stream = client.GetStream();
        var writer = new StreamWriter(stream) { AutoFlush = true };
        // A Warning alert must leave the run passing (exit 0), while an Error alert fails it (exit
        // 1).
        await writer.WriteAsync($"State Initialized\nAlert {severity} the core ran out of disk\n");
        var lines = new List<string>();
        var reader = new StreamReader(stream);
        for (string line; (line = await reader.ReadLineAsync()) != null;)
          lines.Add(line);
        return string.Join("|", lines);
      });

      // dotnet test runs in this copy, so building never writes into the source tree.
      var folder = Directory.CreateTempSubdirectory().FullName;
      foreach (var file in new[] { "Sample.csproj", "SampleTests.cs" })
        File.Copy(Path.Combine(SampleFolder(), file), Path.Combine(folder, file));
      File.WriteAllText(Path.Combine(folder, "profiler.runsettings"), $@"<RunSettings>
  <DataCollectionRunSettings>
    <DataCollectors>
      <DataCollector friendlyName=""{ProfilerRemoteApiDataCollector.FriendlyName}"" uri=""{ProfilerRemoteApiDataCollector.Uri}"">
        <Configuration>
          <RemoteApiPort>{((IPEndPoint) listener.LocalEndpoint).Port}</RemoteApiPort>
          <Mode>{(int) mode}</Mode>
          <TestsCount>2</TestsCount>
        </Configuration>
      </DataCollector>
    </DataCollectors>
  </DataCollectionRunSettings>
</RunSettings>");
      var adapters = Path.GetDirectoryName(typeof(ProfilerRemoteApiDataCollector).Assembly.Location);
      var test = Process.Start(new ProcessStartInfo("dotnet",
        $"test --disable-build-servers --settings profiler.runsettings --test-adapter-path \"{adapters}\"")
        { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true });
      // Both pipes are read before waiting, so neither fills up and stalls dotnet.
      var output = test.StandardOutput.ReadToEndAsync();
      var errors = test.StandardError.ReadToEndAsync();
      Assert.True(test.WaitForExit(120_000));

      Assert.Contains("Passed:     2", await output);
      // The alert text may appear on either stream.
      Assert.Contains("the core ran out of disk", await output + await errors);
      Assert.Equal(exitCode, test.ExitCode);
      var received = await core.WaitAsync(System.TimeSpan.FromMinutes(1));
      Assert.Contains(received, new[] { string.Format(sequence, Names[0], Names[1]), string.Format(sequence, Names[1], Names[0]) });
      listener.Stop();
    }

    private static readonly string[] Names = { "Sample.SampleTests.Adds", "Sample.SampleTests.Trims" };

    /// <summary>
    /// CallerFilePath is this file's compile-time path, so Sample must sit beside it in the source
    /// tree.
    /// </summary>
    private static string SampleFolder([CallerFilePath] string path = "") => Path.Combine(Path.GetDirectoryName(path), "Sample");
  }
}
