using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Application.Settings;
using JetBrains.Core;
using JetBrains.DocumentManagers;
using JetBrains.DocumentModel;
using JetBrains.Host;
using JetBrains.Lifetimes;
using JetBrains.Platform.RdFramework.Actions.Backend;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Feature.Services.Pencils.Filters;
using JetBrains.ReSharper.Host.Features;
using JetBrains.ReSharper.Host.Features.Daemon;
using JetBrains.Rider.Model;
using JetBrains.Util;
using JetBrains.velriRo.Ide.Core.Highlighting.Model.Interface;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.HostProvider;
using JetBrains.velriRo.RiderPlugin.Backend.ProfilerLauncher;
using JetBrains.velriRo.RiderPlugin.Backend.UnitTesting;
using JetBrains.velriRo.Engine;
using JetBrains.velriRo.Workspace;
using JetBrains.velriRo.Workspace.Contract.WorkspaceCore;
using JetBrains.Profiler.Windows.Options;
using JetBrains.velriRo.ClientCore.ProfilerLauncher.Model.Interface;
using Xunit;

namespace Tests.Coverage
{
  /// <summary>The coverage plug-in in Rider (009): its frontend model, the editor's markers, its settings.</summary>
  public class RiderPluginTests
  {
    /// <summary>What reaches the frontend first that the test matches.</summary>
    private static Task<string> Received(HostEnvironment host, string part)
    {
      // Subscribes when called, so it must be called before whatever sends the message; the first
      // message containing the part wins.
      var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
      host.Shell.GetComponent<SolutionModel>().FrontendReceived.Advise(host.Shell.Lifetime, message =>
      {
        if (message.Contains(part)) received.TrySetResult(message);
      });
      // The subscription lasts as long as the shell, not just the wait.
      return received.Task.WaitAsync(TimeSpan.FromMinutes(1));
    }

    /// <summary>The frontend's snapshot of the workspace, once it has one.</summary>
    private static Task<RdVelriRoSnapshot> FrontendSnapshot(ISolution solution, Lifetime lifetime)
    {
      var received = new TaskCompletionSource<RdVelriRoSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
      // Runs for every workspace, present or added later; a null snapshot, none open yet, is
      // skipped.
      solution.GetProtocolSolution().Frontend.GetVelriRoModel().Workspaces.View(lifetime, (workspaceLifetime, _, workspace) =>
        workspace.Snapshot.Advise(workspaceLifetime, snapshot => { if (snapshot != null) received.TrySetResult(snapshot); }));
      return received.Task.WaitAsync(TimeSpan.FromMinutes(1));
    }

    [Fact]
    public async Task FrontendBrowsesTheSnapshotTreeAndRunsTheTreeActionsWithItsDataConstant()
    {
      using var host = new CoverageWorkspaceHost();
      // Started before the snapshot opens, so its arrival is not missed.
      var frontendSnapshot = FrontendSnapshot(host.Solution, host.Host.Shell.Lifetime);
      host.OpenCoveredSnapshot();
      var tree = (await frontendSnapshot).CoverageTree;
      async Task<RdVelriRoCoverageNode> Node(params string[] path)
      {
        var node = await tree.GetRoot.Start(Unit.Instance).AsTask();
        foreach (var name in path) node = (await tree.GetChildren.Start(node.Id).AsTask()).Single(n => n.Name == name);
        return node;
      }
      var greeter = await Node("App", "App", "Sample", "Greeter");
      // Greeter is not covered: 0 percent, all its statements uncovered.
      Assert.Equal((0, greeter.TotalStatements), (greeter.CoveragePercent, greeter.UncoveredStatements));
      Assert.False(await tree.HasChildren.Start((await tree.GetChildren.Start(greeter.Id).AsTask()).Single().Id).AsTask()); // Greet, a leaf

      // the user selects Greeter and excludes it: the action's context is made from the frontend's data constant
      tree.SelectedNodes.Value = new List<int> { greeter.Id };
      var excluded = Received(host.Host, "manualFilter.canResetExcludedNodes = True");
      // The constant carries only the workspace id; the action takes the nodes from the frontend's
      // selection set above.
      var context = host.Host.Shell.GetComponent<RdDataContextFactory>().CreateDataContext(((JetBrains.ProjectModel.Solution) host.Solution).Container,
        new RdVelriRoDataConstant(host.Workspace.GetComponent<WorkspaceId>().ToString(), null));
      Assert.True(host.Host.ExecuteAction("ExcludeNodes", context));
      await excluded;
      // With Greeter excluded, Sample holds Calculator only.
      Assert.Equal(new[] { "Calculator" }, (await tree.GetChildren.Start((await Node("App", "App", "Sample")).Id).AsTask()).Select(n => n.Name));

      // the quick search leaves the path to the nodes that match
      var reset = Received(host.Host, "manualFilter.canResetExcludedNodes = False");
      (await frontendSnapshot).ManualFilter.ResetExcludedNodes.Fire(Unit.Instance);
      await reset;
      var searched = Received(host.Host, "search.searchIsFinished fired");
      (await frontendSnapshot).Search.SearchQuery.Fire("grtr");
      await searched;
      var sample = await Node("App", "App", "Sample");
      Assert.Equal(new[] { "Greeter" }, (await tree.GetChildren.Start(sample.Id).AsTask()).Select(n => n.Name));
      // The frontend's ranges are start and end: the core's (0,2), (4,1), (6,1) by start and
      // length become (0,2), (4,5), (6,7).
      Assert.Equal(new[] { new RdVelriRoCoverageNodeHighlightingRange(0, 2), new(4, 5), new(6, 7) }.Select(r => (r.Start, r.End)),
        (await tree.GetChildren.Start(sample.Id).AsTask()).Single().Highlightings.Select(r => (r.Start, r.End)));
      // Greeter's method stays a leaf under the search.
      Assert.False(await tree.HasChildren.Start((await tree.GetChildren.Start((await Node("App", "App", "Sample", "Greeter")).Id).AsTask()).Single().Id).AsTask());
    }

    [Fact]
    public async Task EditorShowsMarkersAndTooltipsOfTheCoverageThatFollowItsEdits()
    {
      using var host = new SolutionCoverageTests.SolutionCoverageHost();
      var workspace = await host.OpenWithKeptCoverage();
      await SolutionCoverageTests.SnapshotHolding(workspace, "App");
      // Started before the report is added, so the snapshot is caught even when it comes at once.
      var frontendSnapshot = FrontendSnapshot(host.Solution, host.Host.Shell.Lifetime);
      await ((WorkspaceSnapshotManager) workspace.GetComponent<IWorkspaceSnapshotManager>())
        .Update(snapshot => snapshot.AddCoberturaReport(CoveredSample.Cobertura, new[] { CoveredSample.Solution.TestsOutput }, "net10.0"));
      (await frontendSnapshot).Configuration.HighlightingEnabled.Value = true;

      // the frontend opens an editor of Calculator.cs (once its coverage is in): its markup model gets the highlighters
      using var editor = new LifetimeDefinition();
      var (document, _) = await DocumentCoverageMarkupTests.MarkupOf(host.Solution, workspace, "Calculator.cs", editor.Lifetime);
      var markup = host.Solution.GetProtocolSolution().Frontend.GetMarkupModel(document);
      string Text(HighlighterModel model) => document.GetText(new TextRange(model.Start, model.End));
      Task<RdVelriRoLineMarkerModel> Marker(Func<RdVelriRoLineMarkerModel, bool> match)
      {
        var found = new TaskCompletionSource<RdVelriRoLineMarkerModel>(TaskCreationOptions.RunContinuationsAsynchronously);
        markup.Highlighters.View(editor.Lifetime, (_, _, model) => { if (model is RdVelriRoLineMarkerModel marker && match(marker)) found.TrySetResult(marker); });
        return found.Task.WaitAsync(TimeSpan.FromMinutes(1));
      }
      // Waited for from before the editor opens, so a marker made as it opens is caught.
      var uncoveredMarker = Marker(m => Text(m) == "return 0;");
      var adapter = host.Solution.GetComponent<RiderMarkupHost>().OpenEditor(editor.Lifetime, document);
      var uncovered = await uncoveredMarker;
      // Not faded, as its statement is unedited.
      Assert.Equal(("velriRo Code Marker (Uncovered)", false), (uncovered.MarkerAttributeId, uncovered.Faded));
      Assert.Contains(markup.Highlighters, h => h.Value is RdVelriRoLineMarkerModel m && Text(m) == "return a + b;" && m.MarkerAttributeId == "velriRo Code Marker (Covered)");
      // Besides the line marker, a plain highlighter marks the uncovered statement.
      Assert.Contains(markup.Highlighters, h => !(h.Value is RdVelriRoLineMarkerModel) && Text(h.Value) == "return 0;" && h.Value.AttributeId == "velriRo Code Highlighter (Uncovered)");
      var tooltips = markup.GetOrCreateExtension<TooltipProviderModel>("DOT_COVER_TOOLTIP_PROVIDER_KEY", null);
      Assert.Equal("<p>Not covered</p>", ((HtmlStringTooltipModel) await tooltips.GetTooltip.Start(uncovered.Id).AsTask()).Html);

      // a line typed above moves the markers with the text; the statement edited gets a faded marker
      var covered = adapter.GetHighlighter(markup.Highlighters.Single(h => h.Value is RdVelriRoLineMarkerModel m && Text(m) == "return a + b;").Key);
      // Inserting these 10 characters at 0 moves every range by 10; the covered range still spans
      // its statement.
      document.ReplaceText(new TextRange(0, 0), "// edited\n");
      Assert.Equal("return a + b;", document.GetText(covered.Range));
      // Waited for before the edit that makes the marker.
      var edited = Marker(m => Text(m) == "return -1;");
      var zero = document.Buffer.ToString().IndexOf("return 0;", StringComparison.Ordinal);
      // "return ".Length is 7 and "return 0".Length is 8, so only the "0" is replaced: "return 0;"
      // becomes "return -1;".
      document.ReplaceText(new TextRange(zero + "return ".Length, zero + "return 0".Length), "-1");
      Assert.True((await edited).Faded);
    }

    [Fact]
    public void HostShowsThePluginsOptionsPages()
    {
      using var solution = new TestSolution();
      var (exitCode, output) = ProgramRun.Run(typeof(HostEnvironment).Assembly, "/internal " + solution.Folder +
        " --options-page RiderVelriRoPageId --options-page RiderVelriRoFilteringPageId --options-page RiderVelriRoHighlightingPageId --options-page RiderVelriRoContinuousTestingPageId");
      Assert.Equal(0, exitCode);
      Assert.Contains("Created JetBrains.velriRo.RiderPlugin.Backend.Highlighting.VelriRoRiderMarkupModelContributor", output);
      Assert.Contains("Core: TextBox: \"\"", output);
      Assert.Contains("List: Do not analyze code marked with attributes", output);
      Assert.Contains("(o) Both markers and line background", output);
      Assert.Contains("on: (o) Build  ( ) Save", output);
    }

    [Fact]
    public void PencilsToggleTheMarkersAndBackgroundsOfTheHighlightingSettings()
    {
      using var host = new CoverageWorkspaceHost();
      var store = host.Host.Shell.GetComponent<ISettingsStore>();
      var settings = store.BindToContextTransient(ContextRange.ApplicationWide);
      var filters = host.Solution.GetComponent<IPencilsFiltersProvider>().GetFilters(host.Host.Shell.Lifetime, host.Solution, store).Cast<ICustomPencilsFilter>().ToList();
      var (markers, backgrounds) = (filters.Single(f => f.Title == "Gutter Markers"), filters.Single(f => f.Title == "Background"));
      settings.SetValue((HighlightingSettings s) => s.HighlightingEnabled, true);
      Assert.True(markers.GetValue(settings) && backgrounds.GetValue(settings)); // both, by default

      var changes = 0;
      markers.Changed.Advise(host.Host.Shell.Lifetime, _ => changes++);
      // Markers off leaves highlighting on in Background mode; then both off disables it; markers
      // on again gives Markers mode alone, as backgrounds stay off.
      markers.SetValue(false, settings, settings);
      Assert.Equal((true, HighlightingMode.Background), (settings.GetValue((HighlightingSettings s) => s.HighlightingEnabled), settings.GetValue((HighlightingSettings s) => s.HighlightingMode)));
      backgrounds.SetValue(false, settings, settings);
      Assert.False(settings.GetValue((HighlightingSettings s) => s.HighlightingEnabled));
      markers.SetValue(true, settings, settings);
      Assert.Equal((true, HighlightingMode.Markers), (settings.GetValue((HighlightingSettings s) => s.HighlightingEnabled), settings.GetValue((HighlightingSettings s) => s.HighlightingMode)));
      Assert.True(changes > 0);
    }

    [Fact]
    public void ProfilerLogMasksAndDebugOptionsComeFromRidersSettings()
    {
      using var host = new CoverageWorkspaceHost();
      var settings = host.Host.Shell.GetComponent<ISettingsStore>().BindToContextTransient(ContextRange.ApplicationWide);
      var factory = host.Host.Shell.GetComponent<IConfigurationFactory>();
      // With no masks set, both configurations' masks are null.
      Assert.Equal((null, null), (factory.CreateConfiguration(ConfigurationContext.Stopper).CoreLogMask, factory.CreateConfiguration(ConfigurationContext.Stopper).PdbServerLogMask));
      // masks case aside, semicolon-separated; one that is no mask makes the whole setting none
      settings.SetValue((RiderCoverageProfilerSettings s) => s.CoreLogMasks, " common;Jit; ");
      settings.SetValue((RiderCoverageProfilerSettings s) => s.PdbServerLogMasks, "Pdb;Bogus");
      var configuration = factory.CreateConfiguration(ConfigurationContext.Stopper);
      // " common" is trimmed and matched case aside, giving Common | Jit; "Bogus" makes the whole
      // PDB server mask None.
      Assert.Equal((CoreLogMask.Common | CoreLogMask.Jit, PdbServerLogMask.None), (configuration.CoreLogMask, configuration.PdbServerLogMask));

      var options = host.Solution.GetComponent<ICoverageHostControllerDebugModeOptions>();
      Assert.IsType<RiderCoverageHostControllerDebugModeOptions>(options);
      settings.SetValue((RiderUnitTestingSettings s) => s.KeepIntermediateCoverageResults, true);
      // A setting changed after the options were got still shows.
      Assert.True(options.KeepIntermediateData);
    }
  }
}

namespace Tests.Coverage
{
  /// <summary>The coverage plug-in's markers of the tests covered with Rider's "Cover" (009 over 023).</summary>
  [Collection("One shell")]
  public class RiderUnitTestCoverageTests
  {
    [Fact]
    public async Task MarkersOfCoveredTestsShowTheirResultsAndTheTestsThatCoveredTheLine()
    {
      using var host = CoverTestsTests.NewHost(out var hostFolder);
      var solution = host.OpenSolution(CoveredSample.Solution.Folder);
      Assert.IsType<JetBrains.velriRo.RiderPlugin.Backend.UnitTesting.RiderCoverageHostProvider>(JetBrains.ReSharper.UnitTestFramework.UnitTestHost.Instance.GetProvider("Cover"));
      await CoverTestsTests.CoverAllTests(host, solution);
      // Stays null unless the controller calls back with its workspace.
      IWorkspace workspace = null;
      solution.GetComponent<JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage.ISolutionCoverageWorkspaceController>().TryExecuteWithWorkspace(w => workspace = w);

      using var editor = new LifetimeDefinition();
      var (document, _) = await DocumentCoverageMarkupTests.MarkupOf(solution, workspace, "Calculator.cs", editor.Lifetime);
      var markup = solution.GetProtocolSolution().Frontend.GetMarkupModel(document);
      // the line's marker once the covering tests' results are in (until then the line's statements may show uncovered)
      var marker = new TaskCompletionSource<RdVelriRoLineMarkerModel>(TaskCreationOptions.RunContinuationsAsynchronously);
      markup.Highlighters.View(editor.Lifetime, (_, _, model) =>
      {
        // Only the "Covered by Successful Tests" marker completes the source; earlier markers of
        // the line are passed over.
        if (model is RdVelriRoLineMarkerModel m && document.GetText(new TextRange(m.Start, m.End)) == "return a + b;"
            && m.MarkerAttributeId == "velriRo Code Marker (Covered by Successful Tests)") marker.TrySetResult(m);
      });
      // The view is advised before the editor opens, so the marker is caught whenever it comes.
      solution.GetComponent<RiderMarkupHost>().OpenEditor(editor.Lifetime, document);
      var adds = await marker.Task.WaitAsync(TimeSpan.FromMinutes(1));

      // the frontend asks for the marker's covering tests, page by page
      var provider = markup.GetOrCreateExtension<RdVelriRoLineMarkerCoveringTestsProviderModel>("DOT_COVER_COVERING_TESTS_PROVIDER_KEY", null);
      // Pages count from 0: page 0 holds the one covering test with HasMore false, and page 1 is
      // empty.
      var page = await provider.GetCoveringTests.Start(new RdVelriRoCoveringTestsRequest(adds.Id, 0)).AsTask();
      Assert.Equal(("CalculatorTests.Adds", "Sample", RdUnitTestStatus.Success, false), (page.Tests.Single().Presentation, page.Tests.Single().Namespace, page.Tests.Single().Status, page.HasMore));
      Assert.Empty((await provider.GetCoveringTests.Start(new RdVelriRoCoveringTestsRequest(adds.Id, 1)).AsTask()).Tests);
      // Teardown in order: the editor, then the workspace, then the host, and the host's folder
      // last, once nothing uses it.
      editor.Terminate();
      await solution.GetComponent<JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage.ISolutionCoverageWorkspaceController>().CloseWorkspaceAsync();
      host.Dispose();
      System.IO.Directory.Delete(hostFolder, true);
    }
  }
}
