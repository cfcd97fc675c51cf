using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.Host;
using JetBrains.Profiler.Profile;
using JetBrains.ReSharper.Host.Features.Unity;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.velriRo.Engine;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.velriRo.Workspace;
using JetBrains.velriRo.Workspace.Contract.WorkspaceCore;
using JetBrains.Util;
using JetBrains.velriRo.RiderPlugin.Backend.UnitTesting;
using JetBrains.velriRo.RiderPlugin.Backend.UnitTesting.UnityPlugin;
using Xunit;

namespace Tests.Coverage
{
  /// <summary>Unity under coverage from Rider (009) through the Unity coverage service (006).</summary>
  public class UnityCoverageTests
  {
    /// <summary>
    /// Any alert fails the snapshot task with its severity and message; logs are ignored.
    /// </summary>
    private sealed class ResultsHandler : IRiderUnityCoverageResultsHandler
    {
      public TaskCompletionSource<FileSystemPath> Snapshot { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
      public void OnSnapshotDone(FileSystemPath snapshotIndexFile) => Snapshot.TrySetResult(snapshotIndexFile);
      public void OnLogDone(FileSystemPath logFile) { }
      public void OnAlert(string message, AlertSeverity severity) => Snapshot.TrySetException(new Exception(severity + ": " + message));
    }

    /// <summary>Makes the sample a Unity project (its editor's version), whose editor's stand-in runs the project's tests, and
    /// a host for it whose Unity coverage service connections are in the folder given.</summary>
    private static HostEnvironment UnityProjectHost(SampleSolution sample, out string connections)
    {
      // A ProjectSettings/ProjectVersion.txt holding the editor version is what makes the sample a
      // Unity project.
      Directory.CreateDirectory(Path.Combine(sample.Folder, "ProjectSettings"));
      File.WriteAllText(Path.Combine(sample.Folder, "ProjectSettings", "ProjectVersion.txt"), "m_EditorVersion: 2021.3.5f1\n");
      var hostFolder = Path.Combine(sample.Folder, "host");
      // The host folder sits inside the sample's folder, and the connections folder exists before
      // the host starts, so a watcher can attach to it.
      connections = Directory.CreateDirectory(Path.Combine(hostFolder, "Data", "UnityCoverage", "ServiceConnections")).FullName;
      return new HostEnvironment(HostEnvironment.PluginAssemblies, hostInfo: new HostInfo("JetBrains Rider", FileSystemPath.Parse(hostFolder)));
    }

    [Fact]
    public async Task RiderStartsUnityUnderTheCoverageServiceAndGetsItsSnapshot()
    {
      using var sample = new SampleSolution();
      using var host = UnityProjectHost(sample, out var connections);
      var solution = host.OpenSolution(sample.Folder);
      // snapshots that come with no test run to take them in are kept (an internal option), for this test to read
      host.Shell.GetComponent<ISettingsStore>().BindToContextTransient(ContextRange.ApplicationWide)
        .SetValue((RiderUnitTestingSettings key) => key.KeepIntermediateCoverageResults, true);
      var connectionFile = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
      // The watcher starts before the action so the service's first write is not missed.
      using var watcher = new FileSystemWatcher(connections) { EnableRaisingEvents = true };
      // Changed can fire on a partial write; only a file holding the comma between process id and
      // port counts.
      watcher.Changed += (_, args) => { if (File.Exists(args.FullPath) && File.ReadAllText(args.FullPath).Contains(',')) connectionFile.TrySetResult(args.FullPath); };

      Assert.True(host.ExecuteAction("RiderVelriRoStartUnityAction"));
      // the service says how to reach it in a file named by Unity's process id: its own process id and its port
      var file = await connectionFile.Task.WaitAsync(TimeSpan.FromMinutes(2));
      Assert.True(ConnectionFileReader.TryReadConnectionFile(FileSystemPath.Parse(file), out var servicePid, out var port));
      // The service process is taken now, while it runs, so its exit can be awaited later.
      using var service = Process.GetProcessById(servicePid);
      // The file's name is the process id of Unity's editor, here run by dotnet.
      Assert.Equal("dotnet", Process.GetProcessById(int.Parse(Path.GetFileName(file))).ProcessName);

      var controller = solution.GetComponent<IRiderUnityCoverageController>();
      var handler = new ResultsHandler();
      controller.AdviseOnCoverageResults(host.Shell.Lifetime, handler);
      // The controller connects by that same Unity process id, taken from the file name.
      Assert.True(await controller.EnsureUnityCoverageServiceIsConnected(host.Shell.Lifetime, int.Parse(Path.GetFileName(file))).WaitAsync(TimeSpan.FromMinutes(1)));
      var snapshot = await handler.Snapshot.Task.WaitAsync(TimeSpan.FromMinutes(3));
      var text = File.ReadAllText(snapshot.FullPath);
      Assert.Contains("Sample.Calculator", text);
      // its assemblies' framework is the one the test project builds for (not a folder of resources under its bin)
      Assert.Equal(new[] { "net10.0" }, System.Text.RegularExpressions.Regex.Matches(text, "TargetFramework=\"([^\"]*)\"").Select(m => m.Groups[1].Value).Distinct());
      // The snapshot was kept only for this read, so it is removed here.
      snapshot.DeleteFile();

      // Unity's end ends the service, which takes its connection file away
      await service.WaitForExitAsync().WaitAsync(TimeSpan.FromMinutes(1));
      Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task CoveringAUnityProjectsTestsLoadsTheEditorsSnapshotIntoTheSolutionsWorkspace()
    {
      using var sample = new SampleSolution();
      using var host = UnityProjectHost(sample, out _);
      var solution = host.OpenSolution(sample.Folder);
      var tests = solution.GetComponent<UnitTestElementsSource>().GetElements();
      var launch = solution.GetComponent<UnitTestLauncher>().Launch(tests, host.Shell.GetComponent<UnitTestHost>().GetProvider("Cover"));
      // the tests run in Unity's editor, which Rider starts under the coverage service when the user agrees
      Assert.All(launch.Runs, run => Assert.True(solution.GetComponent<IUnityController>().IsUnityEditorUnitTestRunStrategy(run.RunStrategy)));
      await launch.Completion.WaitAsync(TimeSpan.FromMinutes(5));

      // the editor's snapshot comes into the solution's workspace, its coverage the tests'
      IWorkspace workspace = null;
      solution.GetComponent<ISolutionCoverageWorkspaceController>().TryExecuteWithWorkspace(w => workspace = w);
      var manager = (WorkspaceSnapshotManager) workspace.GetComponent<IWorkspaceSnapshotManager>();
      // Waiting for the manager to go idle lets the pending snapshot load settle before polling.
      await manager.WhenIdle();
      var loaded = new TaskCompletionSource<SnapshotStatement>(TaskCreationOptions.RunContinuationsAsynchronously);
      void Check()
      {
        // The statements are read under a lock on the snapshot object.
        lock (manager.Model.Snapshot)
          if (manager.Model.Snapshot.Statements.FirstOrDefault(s => s.StartLine == 7 && s.Hits > 0) is { } add) loaded.TrySetResult(add);
      }
      manager.Model.DetailsChanged.Advise(host.Shell.Lifetime, _ => Check());
      Check();
      var statement = await loaded.Task.WaitAsync(TimeSpan.FromMinutes(2));
      // Test ids in the snapshot end after their last "::"; both sides are sorted so order does
      // not matter.
      Assert.Equal(tests.Select(test => test.Id.Id).OrderBy(id => id), statement.Tests.Select(test => test.Split("::").Last()).OrderBy(id => id));
    }

    [Fact]
    public void ConnectionFileHoldsTheServicesProcessAndPort()
    {
      var file = FileSystemPath.Parse(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
      try
      {
        // "1234,5678" parses as process id 1234 and port 5678; a missing or non-numeric port
        // fails.
        file.WriteAllText("1234,5678");
        Assert.True(ConnectionFileReader.TryReadConnectionFile(file, out var pid, out var port));
        Assert.Equal((1234, 5678), (pid, port));
        file.WriteAllText("1234");
        Assert.False(ConnectionFileReader.TryReadConnectionFile(file, out _, out _));
        file.WriteAllText("1234,port");
        Assert.False(ConnectionFileReader.TryReadConnectionFile(file, out _, out _));
      }
      finally
      {
        // The temp file is deleted even when an assertion throws.
        file.DeleteFile();
      }
    }
  }
}
