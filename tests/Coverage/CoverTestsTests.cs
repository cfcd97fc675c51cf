using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Host;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.Util;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.velriRo.Workspace;
using JetBrains.velriRo.Workspace.Contract.CoverageTree;
using Xunit;

namespace Tests.Coverage
{
  /// <summary>Covering tests (023) with the host provider "Cover", as its actions start it.</summary>
  [Collection("One shell")]
  public class CoverTestsTests
  {
    [Fact]
    public async Task CoveringTheSolutionsTestsAddsEachTestsCoverageToTheSolutionsSnapshot()
    {
      var hostFolder = Path.Combine(Path.GetTempPath(), "coverage-host-" + Guid.NewGuid().ToString("N"));
      using var host = new HostEnvironment(HostEnvironment.PluginAssemblies, hostInfo: new HostInfo("JetBrains Rider", FileSystemPath.Parse(hostFolder)));
      var solution = host.OpenSolution(CoveredSample.Solution.Folder);
      var launches = new List<IUnitTestLaunch>();
      Assert.True(host.ExecuteAction("CoverAllTestsFromSolution", new DataContext(((Solution) solution).Container).Add(UnitTestDataConstants.Launches, launches)));
      var launch = Assert.Single(launches);
      await launch.Completion.WaitAsync(TimeSpan.FromMinutes(5));

      // each test ran alone under coverlet, and passed
      var results = solution.GetComponent<IUnitTestResultManager>();
      var tests = solution.GetComponent<UnitTestElements>().GetElements();
      Assert.Equal(new[] { "Sample.CalculatorTests.Adds", "Sample.CalculatorTests.Divides" }, tests.Select(t => t.Id.Id).OrderBy(id => id));
      Assert.All(tests, test => Assert.Equal(UnitTestStatus.Success, results.GetResult(test, launch.Session).Status));

      // the solution's workspace shows the classes covered, each method by the test that covered it
      IWorkspace workspace = null;
      solution.GetComponent<ISolutionCoverageWorkspaceController>().TryExecuteWithWorkspace(w => workspace = w);
      var model = ((JetBrains.velriRo.Engine.WorkspaceSnapshotManager) workspace.GetComponent<JetBrains.velriRo.Workspace.Contract.WorkspaceCore.IWorkspaceSnapshotManager>()).Model;
      var types = model.Root.SelfAndDescendants.Where(n => n.Kind == JetBrains.velriRo.Shared.CoverageTree.CoverageNodeKind.Type).Select(model.Info).ToList();
      Assert.True(types.Single(t => t.ShortPresentableName == "Calculator").CoveredStatements > 0);
      Assert.Equal(0, types.Single(t => t.ShortPresentableName == "Greeter").CoveredStatements);
      var add = model.Snapshot.Statements.First(s => s.StartLine == 7);
      Assert.Equal(new[] { "Sample.CalculatorTests.Adds" }, add.Tests.Select(t => t.Split("::").Last()));
      await solution.GetComponent<ISolutionCoverageWorkspaceController>().CloseWorkspaceAsync();
      host.Dispose();
      Directory.Delete(hostFolder, true);
    }
  }
}
