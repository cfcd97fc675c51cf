using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Application;
using JetBrains.DocumentManagers;
using JetBrains.Host;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains;
using JetBrains.Util;
using JetBrains.velriRo.Engine;
using JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.Interface;
using JetBrains.velriRo.Ide.Core.Highlighting.Model.Interface;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.velriRo.Ide.Core.Workspaces.Model.Interface;
using JetBrains.velriRo.Interactive.Core.SnapshotCore.WorkspacePresentation.Interface;
using JetBrains.velriRo.Interactive.Core.Workspaces;
using JetBrains.velriRo.Shared.CoverageTree;
using JetBrains.velriRo.Shared.LightContainer;
using JetBrains.velriRo.Workspace;
using JetBrains.velriRo.Workspace.Contract.CoverageTree;
using JetBrains.velriRo.Workspace.Contract.SnapshotCore;
using JetBrains.velriRo.Workspace.Contract.WorkspaceCore;
using Xunit;

namespace Tests.Coverage
{
  /// <summary>The solution's cumulative coverage (023) of the covered sample.</summary>
  public class SolutionCoverageTests
  {
    /// <summary>The host on the covered sample, its solution's coverage data kept in a host folder of the test's own.</summary>
    internal sealed class SolutionCoverageHost : IDisposable
    {
      /// <summary>
      /// Each host gets its own Guid-named temp folder, so tests running side by side never share
      /// coverage data; Dispose deletes it.
      /// </summary>
      private readonly string myHostFolder = Path.Combine(Path.GetTempPath(), "coverage-host-" + Guid.NewGuid().ToString("N"));

      public SolutionCoverageHost()
      {
        Host = new HostEnvironment(HostEnvironment.PluginAssemblies, hostInfo: new HostInfo("JetBrains Rider", FileSystemPath.Parse(myHostFolder)));
      }

      public HostEnvironment Host { get; }
      public ISolution Solution { get; private set; }

      /// <summary>Opens the sample with coverage data kept from before (a snapshot folder), as the solution's workspace then loads it.</summary>
      public async Task<IWorkspace> OpenWithKeptCoverage()
      {
        // Continuations run asynchronously, so the awaiting test does not resume on the thread
        // that sets the result from the shell's callback.
        var bound = new TaskCompletionSource<IWorkspace>(TaskCreationOptions.RunContinuationsAsynchronously);
        // This second host on the same folder only finds where the solution's coverage data lives;
        // it closes the solution before the real host opens it.
        using var probe = new HostEnvironment(HostEnvironment.PluginAssemblies, hostInfo: new HostInfo("JetBrains Rider", FileSystemPath.Parse(myHostFolder)));
        var directory = probe.OpenSolution(CoveredSample.Solution.Folder).GetComponent<ISolutionCoverageDataLocationProvider>().GetDirectory();
        probe.CloseSolution();
        (directory / "Snapshot").CreateDirectory();

        // the solution's workspace is the active one, unless the highlighting shows another
        Host.Shell.GetComponent<IActiveWorkspaceTracker>().ActiveWorkspace.WhenNotNull(Host.Shell.Lifetime, (_, w) => bound.TrySetResult(w));
        // The tracker is advised before the solution opens, so a workspace activated during
        // OpenSolution is not missed.
        Solution = Host.OpenSolution(CoveredSample.Solution.Folder);
        // The one-minute bound turns a workspace that never binds into a TimeoutException instead
        // of a hang.
        return await bound.Task.WaitAsync(TimeSpan.FromMinutes(1));
      }

      public void Dispose()
      {
        Host.Dispose();
        // The host is disposed first so it lets go of the folder's files before the recursive
        // delete.
        if (Directory.Exists(myHostFolder)) Directory.Delete(myHostFolder, true);
      }
    }

    /// <summary>The snapshot container of the workspace once its tree holds the project (or assembly) at its top.</summary>
    internal static async Task<ILightContainer> SnapshotHolding(IWorkspace workspace, string assembly)
    {
      var loaded = new TaskCompletionSource<ILightContainer>(TaskCreationOptions.RunContinuationsAsynchronously);
      // The check runs once on advising and again on every structure change, and TrySetResult
      // ignores repeats, so a tree that already holds the node also completes the task.
      workspace.SnapshotContainer.WhenNotNull(workspace.Lifetime, (lifetime, container) =>
      {
        var tree = container.GetComponent<ICoverageTreeStructureProvider>();
        void Check()
        {
          // A null parent asks for the top-level nodes; .Result blocks until they are read.
          if (tree.GetChildrenAsync(null).Result.Any(n => n.ShortPresentableName == assembly)) loaded.TrySetResult(container);
        }
        tree.StructureChanged.Advise(lifetime, _ => Check());
        Check();
      });
      return await loaded.Task.WaitAsync(TimeSpan.FromMinutes(1));
    }

    [Fact]
    public async Task SolutionWorkspaceKeepsACumulativeSnapshotOfTheSolutionsAssemblies()
    {
      using var host = new SolutionCoverageHost();
      var workspace = await host.OpenWithKeptCoverage();
      var container = await SnapshotHolding(workspace, "App");

      // the projects' assemblies are in, not yet covered
      var location = container.GetComponent<ISnapshotLocationProvider>().SnapshotLocation.Value;
      // This is the Snapshot folder created in OpenWithKeptCoverage, with the snapshot file inside
      // it.
      Assert.EndsWith(Path.Combine("Snapshot", "snapshot.utdcvr"), location);
      Assert.Contains("CoverageData", location);
      // under the solution's projects, once the solution's structure is in
      var tree = container.GetComponent<ICoverageTreeStructureProvider>();
      var structured = new TaskCompletionSource<NodeInfo>(TaskCreationOptions.RunContinuationsAsynchronously);
      void Check()
      {
        // A top node named App may appear first as an assembly; the wait holds until it is a
        // Project node.
        var project = tree.GetChildrenAsync(null).Result.FirstOrDefault(n => n.ShortPresentableName == "App" && n.Kind == SolutionBasedCoverageNodeKind.Project);
        if (project != null) structured.TrySetResult(project);
      }
      tree.StructureChanged.Advise(workspace.Lifetime, _ => Check());
      Check();
      var app = await structured.Task.WaitAsync(TimeSpan.FromMinutes(1));
      // The App project's only child is the App assembly.
      Assert.Equal(new[] { "App" }, (await tree.GetChildrenAsync(app.Id)).Select(n => n.ShortPresentableName));
      // No tests have run, so nothing is covered, yet the statements are already counted.
      Assert.Equal(0, app.CoveredStatements);
      Assert.True(app.TotalStatements > 0);

      // the snapshot is saved when the workspace closes
      await host.Solution.GetComponent<ISolutionCoverageWorkspaceController>().CloseWorkspaceAsync();
      // The file written on close names the sample's types.
      Assert.Contains("Sample.Calculator", File.ReadAllText(location));
    }

    [Fact]
    public async Task DropDataActionClosesTheSolutionWorkspaceAndDeletesItsData()
    {
      using var host = new SolutionCoverageHost();
      var workspace = await host.OpenWithKeptCoverage();
      await SnapshotHolding(workspace, "App");
      var directory = host.Solution.GetComponent<ISolutionCoverageDataLocationProvider>().GetDirectory();
      var closed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
      // Termination is advised before the action runs, so a close that happens at once is still
      // seen.
      workspace.Lifetime.OnTermination(() => closed.TrySetResult(true));

      // the user answers yes to the question (the message box's answer)
      var context = new JetBrains.Application.DataContext.DataContext(((Solution) host.Solution).Container)
        .Add(WorkspaceDataConstants.FocusedWorkspaceId, workspace.GetComponent<WorkspaceId>());
      Assert.True(host.Host.ExecuteAction("SolutionCoverageDropData", context));
      await closed.Task.WaitAsync(TimeSpan.FromMinutes(1));
      var deleted = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
      // The watcher starts before the check below, so a deletion before it and one after it both
      // complete the task.
      using var watcher = new FileSystemWatcher(directory.Directory.FullPath) { EnableRaisingEvents = true };
      // Deleted fires for each removed entry; only the directory's own absence completes the wait.
      watcher.Deleted += (_, _) => { if (!directory.ExistsDirectory) deleted.TrySetResult(true); };
      if (!directory.ExistsDirectory) deleted.TrySetResult(true);
      await deleted.Task.WaitAsync(TimeSpan.FromMinutes(1));
    }

    [Fact]
    public async Task StatementRangesFollowUnsavedEditsOfTheCoveredDocument()
    {
      using var host = new SolutionCoverageHost();
      var workspace = await host.OpenWithKeptCoverage();
      await SnapshotHolding(workspace, "App");
      var manager = (WorkspaceSnapshotManager) workspace.GetComponent<IWorkspaceSnapshotManager>();
      // The Cobertura report of the tests' run for net10.0 gives the statements their hits.
      await manager.Update(snapshot => snapshot.AddCoberturaReport(CoveredSample.Cobertura, new[] { CoveredSample.Solution.TestsOutput }, "net10.0"));

      using var lifetime = new LifetimeDefinition();
      var (document, markup) = await DocumentCoverageMarkupTests.MarkupOf(host.Solution, workspace, "Calculator.cs", lifetime.Lifetime);
      // Each tuple is the statement's text, its range status and whether it is covered.
      Assert.Contains(("return a + b;", StatementRangeStatus.Normal, true), DocumentCoverageMarkupTests.Statements(document, markup));

      // a line typed above and an edit within a statement, not saved
      var changed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
      // The handler is advised before the edits so their change is not missed.
      markup.CoverageChanged.Advise(lifetime.Lifetime, _ =>
      {
        if (DocumentCoverageMarkupTests.Statements(document, markup).Any(s => s.Text == "return -1;")) changed.TrySetResult(true);
      });
      // A line inserted at the top shifts every range down by one; "return a + b;" must still be
      // found as Normal.
      document.ReplaceText(new TextRange(0, 0), "// edited\n");
      var zero = document.Buffer.ToString().IndexOf("return 0;", StringComparison.Ordinal);
      // "return ".Length is 7 and "return 0".Length is 8, so the range spans just the "0", which
      // becomes "-1".
      document.ReplaceText(new TextRange(zero + "return ".Length, zero + "return 0".Length), "-1");
      await changed.Task.WaitAsync(TimeSpan.FromMinutes(1));

      var statements = DocumentCoverageMarkupTests.Statements(document, markup);
      Assert.Contains(("return a + b;", StatementRangeStatus.Normal, true), statements);
      // The edited statement is Modified and uncovered, since the tests only divide by 3.
      Assert.Contains(("return -1;", StatementRangeStatus.Modified, false), statements);
      Assert.True(markup.IsSyncWithDocument()); // the edits are all applied to the ranges
    }
  }
}
