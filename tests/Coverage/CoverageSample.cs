using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Application.DataContext;
using JetBrains.Host;
using JetBrains.ProjectModel;
using JetBrains.velriRo.ClientCore.Workspaces.Model.Interface;
using JetBrains.velriRo.Engine;
using JetBrains.velriRo.Interactive.Core.SnapshotCore.WorkspacePresentation.Interface;
using JetBrains.velriRo.Interactive.Core.Workspaces;
using JetBrains.velriRo.Workspace;
using JetBrains.velriRo.Workspace.Contract.Infrastructure;
using JetBrains.velriRo.Workspace.Contract.WorkspaceCore;
using JetBrains.Application;
using JetBrains.Rd.Tasks;
using JetBrains.Rider.Model;
using JetBrains.Rider.Model.Notifications;
using JetBrains.Util;

namespace Tests.Coverage
{
  /// <summary>A copy of the sample solution (tests/Coverage/Sample) in a temp folder.</summary>
  public sealed class SampleSolution : IDisposable
  {
    public SampleSolution()
    {
      // A fresh folder per instance, so parallel runs never share a copy.
      Folder = Path.Combine(Path.GetTempPath(), "coverage-tests-" + Guid.NewGuid().ToString("N"));
      // Three folders up from the test assembly's output folder, then into Coverage/Sample.
      var sample = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../Coverage/Sample"));
      // Files under bin/ or obj/ are not copied, so the copy builds from its sources alone.
      foreach (var file in Directory.EnumerateFiles(sample, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(sample, f))
                 .Where(f => !f.Contains("bin/") && !f.Contains("obj/")))
      {
        var target = Path.Combine(Folder, file);
        // File.Copy makes no folders; CreateDirectory does nothing for one that exists.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(Path.Combine(sample, file), target);
      }
    }

    public string Folder { get; }
    public string TestsOutput => Path.Combine(Folder, "App.Tests/bin/Debug/net10.0");

    /// <summary>Runs the sample's tests with coverlet measuring them; gives its Cobertura report.</summary>
    public string RunTestsWithCoverage()
    {
      var results = Path.Combine(Folder, "results");
      var process = Process.Start(new ProcessStartInfo("dotnet", "test App.Tests --collect \"XPlat Code Coverage\" --results-directory results")
        { WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true })!;
      // Standard error is read asynchronously meanwhile; reading both pipes in turn could block
      // once the child fills the other.
      var errors = process.StandardError.ReadToEndAsync();
      var output = process.StandardOutput.ReadToEnd();
      process.WaitForExit();
      Assert(process.ExitCode == 0, output + errors.Result);
      // Exactly one report is expected under results; none or several make Single throw.
      return Directory.GetFiles(results, "coverage.cobertura.xml", SearchOption.AllDirectories).Single();
    }

    private static void Assert(bool condition, string message)
    {
      if (!condition) throw new InvalidOperationException(message);
    }

    public void Dispose() => Directory.Delete(Folder, true);
  }

  /// <summary>The sample covered once for all tests of the run (a dotnet test takes seconds).</summary>
  public static class CoveredSample
  {
    /// <summary>
    /// Lazy's default mode runs the factory once even when parallel tests ask together; an
    /// exception it throws is cached and rethrown to every later reader.
    /// </summary>
    private static readonly Lazy<(SampleSolution Solution, string Cobertura)> ourRun = new(() =>
    {
      var solution = new SampleSolution();
      // Deleted only at process exit, since every test of the run shares this copy.
      AppDomain.CurrentDomain.ProcessExit += (_, _) => solution.Dispose();
      return (solution, solution.RunTestsWithCoverage());
    });

    public static SampleSolution Solution => ourRun.Value.Solution;
    public static string Cobertura => ourRun.Value.Cobertura;
  }

  /// <summary>The host (its data in a folder of its own) on the covered sample, with the solution's coverage workspace, a
  /// snapshot of the run and its presentation (made by the Rider plug-in); the test plays the frontend's dialogs.</summary>
  public sealed class CoverageWorkspaceHost : IDisposable
  {
    public CoverageWorkspaceHost()
    {
      var hostFolder = Path.Combine(CoveredSample.Solution.Folder, "hosts", Guid.NewGuid().ToString("N"));
      Documents = Path.Combine(hostFolder, "Documents");
      Host = new HostEnvironment(HostEnvironment.PluginAssemblies, hostInfo: new HostInfo("JetBrains Rider", FileSystemPath.Parse(hostFolder)));
      Solution = Host.OpenSolution(CoveredSample.Solution.Folder);
      var created = Solution.GetComponent<IWorkspaceFactory>().CreateCoreAsync(Host.Shell.Lifetime).Result;
      Workspace = created.Workspace;
      // A new path per host, so the first OpenCoveredSnapshot creates the file and later calls
      // open it.
      SnapshotPath = Path.Combine(CoveredSample.Solution.Folder, "snapshots", Guid.NewGuid().ToString("N"), "snapshot.utdcvr");
      Presentation = Host.Shell.GetComponent<IWorkspacePresentationsRegistry>().TryGetWorkspacePresentation(Workspace.GetComponent<WorkspaceId>());
      // the frontend: what its message boxes ask (answered No) and its notifications say
      Frontend = Host.Shell.GetComponent<SolutionModel>().Frontend.GetOrCreateExtension<NotificationsModel>("notificationsModel", null);
      Frontend.MessageBox.Set((_, box) =>
      {
        // Only the first message box or notification is kept.
        Asked.TrySetResult(box.Message);
        return RdTask<MessageBoxResponse>.Successful(MessageBoxResponse.No);
      });
      Frontend.NotificationReceived.Advise(Host.Shell.Lifetime, notification => Asked.TrySetResult(notification.Body));
    }

    public HostEnvironment Host { get; }
    public ISolution Solution { get; }
    public IWorkspace Workspace { get; }
    public IWorkspacePresentation Presentation { get; }
    public string SnapshotPath { get; }
    /// <summary>The host's Documents folder, where the file dialogs propose to save at first.</summary>
    public string Documents { get; }
    public NotificationsModel Frontend { get; }

    /// <summary>Opens a snapshot with the sample's coverage in the workspace.</summary>
    public CoverageSnapshotModel OpenCoveredSnapshot()
    {
      var manager = (WorkspaceSnapshotManager) Workspace.GetComponent<IWorkspaceSnapshotManager>();
      manager.OpenOrCreateCumulativeSnapshotAsync(SnapshotPath, !File.Exists(SnapshotPath), NullProgressId.Instance).Wait();
      var model = manager.Model;
      // the tree groups the assemblies under the solution's projects once the solution's structure is in
      var structured = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
      void Check()
      {
        if (model.Root.Children.Any(n => n.Kind == JetBrains.velriRo.Shared.CoverageTree.SolutionBasedCoverageNodeKind.Project)) structured.TrySetResult(true);
      }
      // Subscribed before the report is added so no structure change is missed; the Check below
      // covers a structure already in.
      model.StructureChanged.Advise(Workspace.Lifetime, _ => Check());
      // Only an empty snapshot gets the report, so reopening one that already holds it adds
      // nothing.
      if (model.Snapshot.Assemblies.Count == 0)
        manager.Update(snapshot => snapshot.AddCoberturaReport(CoveredSample.Cobertura, new[] { CoveredSample.Solution.TestsOutput }, "net10.0")).Wait();
      Check();
      structured.Task.Wait(TimeSpan.FromMinutes(1));
      return model;
    }

    /// <summary>What an action of the coverage tree gets: the focused workspace, and the nodes selected.</summary>
    public DataContext TreeContext(params JetBrains.velriRo.Workspace.Contract.CoverageTree.CoverageNodeId[] selected) =>
      new DataContext(((JetBrains.ProjectModel.Solution) Solution).Container)
        .Add(WorkspaceDataConstants.FocusedWorkspaceId, Workspace.GetComponent<WorkspaceId>())
        .Add(JetBrains.velriRo.Interactive.Core.CoverageTree.CoverageTreeDataConstant.SELECTED_NODES, selected);

    public TaskCompletionSource<string> Asked { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public void Dispose() => Host.Dispose();
  }
}
