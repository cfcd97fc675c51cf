using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Host;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Host.Features;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.Util;
using JetBrains.DocumentModel;
using JetBrains.Lifetimes;
using JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.Interface.UnitTesting;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.velriRo.Workspace;
using JetBrains.velriRo.Workspace.Contract.CoverageTree;
using Xunit;

namespace Tests.Coverage
{
  /// <summary>Covering tests (023) with the host provider "Cover", as its actions start it; Rider's "Unit Tests Coverage"
  /// window (009).</summary>
  [Collection("One shell")]
  public class CoverTestsTests
  {
    /// <summary>Covers the solution's tests with the action, in a host of its own; gives the launch once it is done.</summary>
    internal static async Task<IUnitTestLaunch> CoverAllTests(HostEnvironment host, ISolution solution)
    {
      // Through the data context, the action adds each launch it starts to this list. Exactly one
      // is expected.
      var launches = new List<IUnitTestLaunch>();
      // Container is reached through the concrete Solution type.
      Assert.True(host.ExecuteAction("CoverAllTestsFromSolution", new DataContext(((Solution) solution).Container).Add(UnitTestDataConstants.Launches, launches)));
      var launch = Assert.Single(launches);
      await launch.Completion.WaitAsync(TimeSpan.FromMinutes(5));
      return launch;
    }

    internal static HostEnvironment NewHost(out string hostFolder)
    {
      // A folder per host ("N" gives 32 hex digits without dashes), so tests share no host data;
      // each caller deletes it.
      hostFolder = Path.Combine(Path.GetTempPath(), "coverage-host-" + Guid.NewGuid().ToString("N"));
      // Saved files, such as the snapshot in Documents, are looked for under this folder later.
      return new HostEnvironment(HostEnvironment.PluginAssemblies, hostInfo: new HostInfo("JetBrains Rider", FileSystemPath.Parse(hostFolder)));
    }

    [Fact]
    public async Task CoveringTheSolutionsTestsAddsEachTestsCoverageToTheSolutionsSnapshot()
    {
      using var host = NewHost(out var hostFolder);
      var solution = host.OpenSolution(CoveredSample.Solution.Folder);
      // the solution's coverage asks to be shown once the tests are being covered
      var activated = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
      // Attached before covering; activation must already have happened when the launch completes.
      solution.GetComponent<ISolutionCoverageBrowserActivator>().ActivationRequested.Advise(solution.GetLifetime(), _ => activated.TrySetResult(true));
      var launch = await CoverAllTests(host, solution);
      Assert.True(activated.Task.IsCompleted);

      // each test ran alone under coverlet, and passed
      var results = solution.GetComponent<IUnitTestResultManager>();
      var tests = solution.GetComponent<UnitTestElementsSource>().GetElements();
      Assert.Equal(new[] { "Sample.CalculatorTests.Adds", "Sample.CalculatorTests.Divides" }, tests.Select(t => t.Id.Id).OrderBy(id => id));
      Assert.All(tests, test => Assert.Equal(UnitTestStatus.Success, results.GetResult(test, launch.Session).Status));

      // the solution's workspace shows the classes covered, each method by the test that covered it
      IWorkspace workspace = null;
      // The callback must run before the call returns, because workspace is used right away.
      solution.GetComponent<ISolutionCoverageWorkspaceController>().TryExecuteWithWorkspace(w => workspace = w);
      // The cast to the concrete manager gives access to Model.
      var model = ((JetBrains.velriRo.Engine.WorkspaceSnapshotManager) workspace.GetComponent<JetBrains.velriRo.Workspace.Contract.WorkspaceCore.IWorkspaceSnapshotManager>()).Model;
      var types = model.Root.SelfAndDescendants.Where(n => n.Kind == JetBrains.velriRo.Shared.CoverageTree.CoverageNodeKind.Type).Select(model.Info).ToList();
      Assert.True(types.Single(t => t.ShortPresentableName == "Calculator").CoveredStatements > 0);
      // No test covers Greeter.
      Assert.Equal(0, types.Single(t => t.ShortPresentableName == "Greeter").CoveredStatements);
      Assert.True(types.Single(t => t.ShortPresentableName == "CalculatorTests").CoveredStatements > 0);
      var add = model.Snapshot.Statements.First(s => s.StartLine == 7);
      // Test ids carry a prefix ending in "::"; only the part after the last "::" is compared.
      Assert.Equal(new[] { "Sample.CalculatorTests.Adds" }, add.Tests.Select(t => t.Split("::").Last()));

      // a test taken out of its session takes its coverage along
      var dropped = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
      // Attached before the removal; the statement must lose both its tests and its hits.
      model.DetailsChanged.Advise(workspace.Lifetime, _ => { if (add.Tests.Count == 0 && add.Hits == 0) dropped.TrySetResult(true); });
      launch.Session.Elements.Remove(launch.Session.Elements.Single(e => e.Id.Id == "Sample.CalculatorTests.Adds"));
      await dropped.Task.WaitAsync(TimeSpan.FromMinutes(1));
      await solution.GetComponent<ISolutionCoverageWorkspaceController>().CloseWorkspaceAsync();
      host.Dispose();
      Directory.Delete(hostFolder, true);
    }
  
    [Fact]
    public void HostCoversTheTestsOfItsSlnxWithTheActionBeforeItClosesTheSolution()
    {
      using var sample = new SampleSolution();
      // The .sln is replaced by an .slnx that nests the test project in a solution folder, so the
      // host has to read that format and the folder.
      File.Delete(Path.Combine(sample.Folder, "Sample.sln"));
      File.WriteAllText(Path.Combine(sample.Folder, "Sample.slnx"),
        "<Solution><Project Path=\"App/App.csproj\" /><Folder Name=\"/tests/\"><Project Path=\"App.Tests/App.Tests.csproj\" /></Folder></Solution>");
      var (exitCode, output) = ProgramRun.Run(typeof(HostEnvironment).Assembly, sample.Folder + " --action CoverAllTestsFromSolution /internal");
      // The output is the failure message, so a non-zero exit shows what the host printed.
      Assert.True(exitCode == 0, output);
      Assert.Contains("Launch in Unit Test Session: ended", output);

      // the solution's coverage, saved as it closed, has both tests' (its folder in the host's data, the frontend told)
      var data = System.Text.RegularExpressions.Regex.Match(output, "Unit Tests Coverage directory: (.*)").Groups[1].Value.Trim();
      var snapshot = JetBrains.velriRo.Engine.CoverageSnapshot.Load(Path.Combine(data, "Snapshot", "snapshot.utdcvr"));
      // The snapshot is loaded before its folder is deleted.
      Directory.Delete(data, true);
      Assert.Equal(new[] { "Sample.CalculatorTests.Adds", "Sample.CalculatorTests.Divides" }, snapshot.Tests.Keys.Select(t => t.Split("::").Last()).OrderBy(id => id));
    }

    [Fact]
    public async Task MarkupOfTheSolutionsCoverageCountsTheCoveringFailedAndOutdatedTests()
    {
      using var host = NewHost(out var hostFolder);
      var solution = host.OpenSolution(CoveredSample.Solution.Folder);
      var launch = await CoverAllTests(host, solution);
      IWorkspace workspace = null;
      solution.GetComponent<ISolutionCoverageWorkspaceController>().TryExecuteWithWorkspace(w => workspace = w);
      using var lifetime = new LifetimeDefinition();
      var (document, markup) = await DocumentCoverageMarkupTests.MarkupOf(solution, workspace, "Calculator.cs", lifetime.Lifetime);
      var text = document.Buffer.ToString();
      // This finds the one coverage range whose text equals the statement; Single fails if the
      // statement is missing or occurs twice.
      IUnitTestsCoverageDetails Details(string statement) => (IUnitTestsCoverageDetails) markup.GetCoverageOver(new TextRange(0, text.Length))
        .Single(p => text.Substring(p.First.StartOffset, p.First.Length) == statement).Second.CoverageDetails;
      (int, int, int) Counts(string statement) => (Details(statement).TotalTestsCount, Details(statement).FailedTestsCount, Details(statement).OutdatedTestsCount);

      // each statement counts the tests that covered it, all passed and up to date
      Assert.Equal((1, 0, 0), Counts("return a + b;"));
      // No test reaches "return 0;", so all counts are zero.
      Assert.Equal((0, 0, 0), Counts("return 0;"));
      var (adds, session) = Details("return a + b;").GetCoveringTests().Single();
      Assert.Equal(("Sample.CalculatorTests.Adds", launch.Session), (adds.Id.Id, session));

      // the markup follows the tests' results: one outdated, the other failed
      var results = solution.GetComponent<IUnitTestResultManager>();
      var changed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
      // Results change one at a time, so the handler waits until both statements show their new
      // counts.
      markup.CoverageChanged.Advise(lifetime.Lifetime, _ =>
      {
        if (Counts("return a + b;") == (1, 0, 1) && Counts("return a / b;") == (1, 1, 0)) changed.TrySetResult(true);
      });
      // Marking Adds outdated should turn "return a + b;" into (1, 0, 1); failing the Divides test
      // should turn "return a / b;" into (1, 1, 0).
      results.MarkOutdated(adds);
      results.SetResult(Details("return a / b;").GetCoveringTests().Single().First, launch.Session, UnitTestStatus.Failed);
      await changed.Task.WaitAsync(TimeSpan.FromMinutes(1));
      // The markup's lifetime ends before the workspace is closed.
      lifetime.Terminate();
      await solution.GetComponent<ISolutionCoverageWorkspaceController>().CloseWorkspaceAsync();
      host.Dispose();
      Directory.Delete(hostFolder, true);
    }

    [Fact]
    public async Task TheUnitTestsCoverageWindowCountsTheSessionsOrItsSelectedTestsCoverageAndSavesTheSnapshot()
    {
      using var host = NewHost(out var hostFolder);
      var solution = host.OpenSolution(CoveredSample.Solution.Folder);
      var launch = await CoverAllTests(host, solution);
      IWorkspace workspace = null;
      solution.GetComponent<ISolutionCoverageWorkspaceController>().TryExecuteWithWorkspace(w => workspace = w);
      var model = ((JetBrains.velriRo.Engine.WorkspaceSnapshotManager) workspace.GetComponent<JetBrains.velriRo.Workspace.Contract.WorkspaceCore.IWorkspaceSnapshotManager>()).Model;
      var browser = JetBrains.Rider.Model.SolutionVelriRoModelEx.GetVelriRoModel(solution.GetProtocolSolution().Frontend).SolutionCoverageBrowser;
      // The window is bound to this workspace by its id.
      Assert.Equal(workspace.GetComponent<WorkspaceId>().ToString(), browser.WorkspaceId.Value);
      (int, int) Covered() => (model.Info(model.Root.SelfAndDescendants.Single(n => n.Name == "Add")).CoveredStatements,
        model.Info(model.Root.SelfAndDescendants.Single(n => n.Name == "Divide")).CoveredStatements);
      var total = Covered();
      Assert.True(total.Item1 > 0 && total.Item2 > 0);

      // the frontend, on the main thread as Rider's messages come: the session's tab is active, the window counts its
      // selected tests (none, then Adds), then the whole session
      var main = host.Shell.GetComponent<JetBrains.Application.Threading.IShellLocks>().Dispatcher;
      var session = new JetBrains.ReSharper.Host.Features.UnitTesting.Sessions.RiderUnitTestSessionDescriptor(launch.Session);
      async Task Counts((int, int) expected, Action frontend)
      {
        var counted = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Each call attaches a new handler. Earlier ones stay until the workspace ends, but their
        // sources have completed, so TrySetResult does nothing for them.
        model.DetailsChanged.Advise(workspace.Lifetime, _ => { if (Covered() == expected) counted.TrySetResult(true); });
        main.Invoke("Frontend", frontend);
        await counted.Task.WaitAsync(TimeSpan.FromMinutes(1));
      }
      // Selected-test statistics with nothing selected count no covered statements.
      await Counts((0, 0), () =>
      {
        solution.GetComponent<JetBrains.ReSharper.Host.Features.UnitTesting.Sessions.RiderUnitTestSessionConductor>().ActiveSession.Value = session;
        browser.StatisticsType.Value = JetBrains.Rider.Model.RdVelriRoCoverageTreeStatisticsType.SelectedTests;
      });
      var adds = launch.Session.Elements.Single(e => e.Id.Id == "Sample.CalculatorTests.Adds");
      // Selecting only Adds counts Add fully and Divide not at all; the tree node id comes from
      // the session's tree host.
      await Counts((total.Item1, 0), () => session.RdSession.TreeDescriptor.SelectedNodes.Value = new List<int> { session.TreeHost.GetId(adds) });
      // Switching back to session statistics restores the totals.
      await Counts(total, () => browser.StatisticsType.Value = JetBrains.Rider.Model.RdVelriRoCoverageTreeStatisticsType.Session);

      // the snapshot saved where the file dialog proposes
      Assert.Null(await browser.SaveData.Start(JetBrains.Core.Unit.Instance).AsTask().WaitAsync(TimeSpan.FromMinutes(1)));
      // With no name chosen, the file is saved as untitled.dcvr in the host folder's Documents.
      var saved = JetBrains.velriRo.Engine.CoverageSnapshot.Load(Path.Combine(hostFolder, "Documents", "untitled.dcvr"));
      // The saved snapshot has as many hit statements as the model.
      Assert.Equal(model.Snapshot.Statements.Count(s => s.Hits > 0), saved.Statements.Count(s => s.Hits > 0));
      await solution.GetComponent<ISolutionCoverageWorkspaceController>().CloseWorkspaceAsync();
      host.Dispose();
      Directory.Delete(hostFolder, true);
    }
}
}
