using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Features.SolutionBuilders;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.ReSharper.UnitTestFramework.Session;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using Xunit;

namespace Tests.Coverage
{
  /// <summary>Continuous testing (023): a build the user starts triggers it for the sessions that have it on.</summary>
  [Collection("One shell")]
  public class ContinuousTestingTests
  {
    [Fact]
    public async Task ABuildRunsAllTestsOrRunsOrCoversTheNewAndOutdatedOnesAsEachSessionsModeSays()
    {
      using var sample = new SampleSolution();
      using var host = CoverTestsTests.NewHost(out var hostFolder);
      var solution = host.OpenSolution(sample.Folder);
      var tests = solution.GetComponent<UnitTestElementsSource>().GetElements().OrderBy(t => t.Id.Id).ToArray();
      var (adds, divides) = (tests[0], tests[1]);
      var results = solution.GetComponent<IUnitTestResultManager>();

      // a session per mode, with both tests: Divides passed before, Adds is new
      var launches = new List<IUnitTestLaunch>();
      IUnitTestSession Session(JetBrains.ReSharper.UnitTestFramework.ContinuousTesting.ContinuousTestingMode mode)
      {
        var session = solution.GetComponent<UnitTestSessionRepository>().CreateSession(mode.Name);
        session.Elements.Add(adds);
        session.Elements.Add(divides);
        results.SetResult(divides, session, UnitTestStatus.Success);
        session.ContinuousTestingMode.Value = mode;
        session.ContinuousTestingIsOn.Value = true;
        session.Launch.Change.Advise(session.Lifetime, args => { if (args.New != null) lock (launches) launches.Add(args.New); });
        return session;
      }
      var runAll = Session(VelriRoContinuousTestingModes.RunAll);
      var runNew = Session(VelriRoContinuousTestingModes.RunNewAndOutdated);
      var coverNew = Session(VelriRoContinuousTestingModes.CoverNewAndOutdated);

      // the user builds the solution
      var builder = solution.GetComponent<ISolutionBuilder>();
      var build = builder.CreateBuildRequest(BuildSessionTarget.Build, null, SolutionBuilderRequestSilentMode.Default, new SolutionBuilderRequestAdvancedSettings());
      builder.ExecuteBuildRequest(build);
      await build.Finished.WaitAsync(TimeSpan.FromMinutes(5));
      Assert.False(build.HasErrors.Value);
      IUnitTestLaunch LaunchOf(IUnitTestSession session)
      {
        lock (launches) return Assert.Single(launches, l => l.Session == session);
      }
      await Task.WhenAll(new[] { runAll, runNew, coverNew }.Select(s => LaunchOf(s).Completion)).WaitAsync(TimeSpan.FromMinutes(5));

      string[] Launched(IUnitTestSession session) => LaunchOf(session).Runs.SelectMany(r => r.Elements).Select(e => e.Id.Id).OrderBy(id => id).ToArray();
      Assert.Equal(new[] { "Sample.CalculatorTests.Adds", "Sample.CalculatorTests.Divides" }, Launched(runAll));
      Assert.Equal(new[] { "Sample.CalculatorTests.Adds" }, Launched(runNew));
      Assert.Equal(new[] { "Sample.CalculatorTests.Adds" }, Launched(coverNew));
      Assert.Equal(new[] { "Process", "Process", "Cover" }, new[] { runAll, runNew, coverNew }.Select(s => LaunchOf(s).HostProvider.ID));
      Assert.All(new[] { runAll, runNew, coverNew }, s => Assert.Equal(UnitTestStatus.Success, results.GetResult(adds, s).Status));

      // the covered test has its coverage in the solution's snapshot; the other test of the session has none yet
      var tracker = solution.GetComponent<ISolutionCoverageMissingCoverageInfoTracker>();
      var known = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
      void Check()
      {
        if (!tracker.TestCoverageInfoIsMissing(coverNew, adds) && tracker.TestCoverageInfoIsMissing(coverNew, divides)) known.TrySetResult(true);
      }
      tracker.CoverageInfoChanged.Advise(coverNew.Lifetime, _ => Check());
      Check();
      await known.Task.WaitAsync(TimeSpan.FromMinutes(1));
      await solution.GetComponent<ISolutionCoverageWorkspaceController>().CloseWorkspaceAsync();
      host.Dispose();
      Directory.Delete(hostFolder, true);
    }
    [Fact]
    public async Task EditingATestsBodyOrTheCodeItCoveredMarksTheTestOutdated()
    {
      using var host = CoverTestsTests.NewHost(out var hostFolder);
      var solution = host.OpenSolution(CoveredSample.Solution.Folder);
      var launch = await CoverTestsTests.CoverAllTests(host, solution);
      var results = solution.GetComponent<IUnitTestResultManager>();
      var outdated = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>();
      results.UnitTestResultUpdated.Advise(solution.GetLifetime(), args =>
      {
        if (results.GetResult(args.Element, args.Session).Outdated) outdated[args.Element.Id.Id] = true;
      });

      // the user opens the test's file and the code's, and types into a method of each
      var listener = solution.GetComponent<JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.PsiBasedAffectedTestsDetection.PsiChangesListener>();
      JetBrains.DocumentModel.IDocument Open(string name)
      {
        var file = solution.GetAllProjects().SelectMany(p => p.GetAllProjectFiles()).Single(f => f.Location.Name == name);
        var document = solution.GetComponent<JetBrains.DocumentManagers.DocumentManager>().TryGetDocument(file);
        solution.GetComponent<JetBrains.TextControl.TextControlManager>().OpenTextControl(solution.GetLifetime(), document);
        // the listener has read the document's members once it is processed
        Assert.True(System.Threading.SpinWait.SpinUntil(() => listener.DocumentProcessed(document), TimeSpan.FromMinutes(1)));
        return document;
      }
      async Task TypeInto(JetBrains.DocumentModel.IDocument document, string before, string test)
      {
        var marked = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        results.UnitTestResultUpdated.Advise(solution.GetLifetime(), args => { if (args.Element.Id.Id == test && results.GetResult(args.Element, args.Session).Outdated) marked.TrySetResult(true); });
        var offset = document.Buffer.ToString().IndexOf(before, StringComparison.Ordinal);
        host.Shell.GetComponent<JetBrains.Application.Threading.IShellLocks>().Dispatcher.Invoke("Typing", () =>
          document.ReplaceText(new JetBrains.Util.TextRange(offset, offset), "0 + "));
        await marked.Task.WaitAsync(TimeSpan.FromMinutes(1));
      }

      // a test whose body changed is outdated
      await TypeInto(Open("CalculatorTests.cs"), "new Calculator().Divide", "Sample.CalculatorTests.Divides");
      // as is a test that covered code that changed
      await TypeInto(Open("Calculator.cs"), "a + b", "Sample.CalculatorTests.Adds");
      Assert.Equal(new[] { "Sample.CalculatorTests.Adds", "Sample.CalculatorTests.Divides" }, outdated.Keys.OrderBy(k => k));
      await solution.GetComponent<ISolutionCoverageWorkspaceController>().CloseWorkspaceAsync();
      host.Dispose();
      Directory.Delete(hostFolder, true);
    }
  }
}
