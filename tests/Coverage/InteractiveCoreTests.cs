using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Application.Settings;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel.DataContext;
using JetBrains.velriRo.Interactive.Core.CoverageTree.Presenters.Interface;
using JetBrains.velriRo.Interactive.Core.FilterManagement.Migration;
using JetBrains.velriRo.Interactive.Core.FilterManagement.Model;
using JetBrains.velriRo.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.velriRo.Interactive.Core.Filtering.Model.Interface;
using JetBrains.velriRo.Interactive.Core.Filtering.Presenters.Interface;
using JetBrains.velriRo.Interactive.Core.PresentationState.Model.Interface;
using JetBrains.velriRo.Interactive.Core.Reporting.Presenters;
using JetBrains.velriRo.Interactive.Core.Reporting.Presenters.Interface;
using JetBrains.velriRo.Interactive.Core.Settings.Model.Interface;
using JetBrains.velriRo.Shared.CoverageTree;
using JetBrains.velriRo.Workspace.Contract.CoverageTree;
using JetBrains.velriRo.Workspace.Contract.Filtering;
using Xunit;

namespace Tests.Coverage
{
  /// <summary>The coverage tool's interactive core (005) on a workspace of the host, with a snapshot of the covered sample.</summary>
  public class InteractiveCoreTests
  {
    /// <summary>
    /// Walks down by short names from the root's children (a null id); each name must match exactly
    /// one child.
    /// </summary>
    private static async Task<NodeInfo> Node(CoverageSnapshotModelTree tree, params string[] path)
    {
      NodeInfo node = null;
      foreach (var name in path)
        node = (await tree.Provider.GetChildrenAsync(node?.Id)).Single(n => n.ShortPresentableName == name);
      return node;
    }

    [Fact]
    public void PresentationRebuildsTheSnapshotContainerWhenTheWorkspaceOpensASnapshot()
    {
      using var host = new CoverageWorkspaceHost();
      // Before a snapshot is open the presentation has no such presenter.
      Assert.Null(host.Presentation.TryGetComponent<IHtmlReportBuilderPresenter>());

      host.OpenCoveredSnapshot();
      var presenter = host.Presentation.GetComponent<IHtmlReportBuilderPresenter>();
      Assert.NotNull(host.Presentation.GetComponent<ICoverageTreeQuickSearchPresenter>());

      host.OpenCoveredSnapshot();
      // Reopening builds a new snapshot container, so the presenter is a new instance.
      Assert.NotSame(presenter, host.Presentation.GetComponent<IHtmlReportBuilderPresenter>());
    }

    [Fact]
    public async Task TreeActionsExcludeTheSelectedNodesAndMakeAFilter()
    {
      using var host = new CoverageWorkspaceHost();
      var tree = new CoverageSnapshotModelTree(host.OpenCoveredSnapshot());
      var greeter = await Node(tree, "App", "App", "Sample", "Greeter");
      // The first "App" is the project, the second its assembly, as the tree groups assemblies
      // under projects.
      var app = await Node(tree, "App", "App");
      Assert.Equal(KindOf(app), CoverageNodeKind.Assembly.ToString());

      var excluded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
      // TrySetResult keeps the first value reported.
      tree.Model.HasCurrentlyExcludedNodes.Advise(Lifetime.Eternal, value => excluded.TrySetResult(value));
      Assert.True(host.Host.ExecuteAction("ExcludeNodesAndCreateCoverageFilter", host.TreeContext(greeter.Id)));
      Assert.True(await excluded.Task.WaitAsync(TimeSpan.FromMinutes(1)));

      var types = await tree.Provider.GetChildrenAsync((await Node(tree, "App", "App", "Sample")).Id);
      Assert.Equal(new[] { "Calculator" }, types.Select(t => t.ShortPresentableName));
      var filters = host.Host.Shell.GetComponent<IFilterSettingsAccessor>().GetCoverageFilters().ExcludeFilters;
      // Four semicolon-separated parts, in the order of CoverageFilter's constructor arguments.
      Assert.Contains(filters, f => f.ToSettingsString() == "App;*;Sample.Greeter;*");

      // the root cannot go, all but a node can
      Assert.False(host.Host.ExecuteAction("ExcludeNodes", host.TreeContext(tree.Model.Root.Id)));
      // Greeter's exclusion is undone first, so Greeter's absence afterwards comes from the second
      // action alone.
      await tree.Model.ResetExcludedNodes();
      var divide = await Node(tree, "App", "App", "Sample", "Calculator", "Divide");
      // The handler advised above captures the variable, not the object, so it completes this new
      // source.
      excluded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
      Assert.True(host.Host.ExecuteAction("ExcludeAllNodesExceptSelected", host.TreeContext(divide.Id)));
      await excluded.Task.WaitAsync(TimeSpan.FromMinutes(1));
      Assert.Equal(new[] { "Divide" }, (await tree.Provider.GetChildrenAsync((await Node(tree, "App", "App", "Sample", "Calculator")).Id)).Select(m => m.ShortPresentableName));
      // Greeter falls too, as everything but Divide and the nodes above it is excluded.
      Assert.Equal(new[] { "Calculator" }, (await tree.Provider.GetChildrenAsync((await Node(tree, "App", "App", "Sample")).Id)).Select(t => t.ShortPresentableName));
    }

    private static string KindOf(NodeInfo node) => node.Kind.ToString();

    [Theory]
    [InlineData("ExportHtmlCoverageReport", "<td style=\"padding-left:4em\">Calculator</td>")]
    [InlineData("ExportJsonCoverageReport", "\"Name\":\"Calculator\"")]
    [InlineData("ExportXmlCoverageReport", "<Type Name=\"Calculator\"")]
    [InlineData("ExportDetailedXmlCoverageReport", "<Statement File=")]
    [InlineData("ExportNDependCoverageReport", "Class=\"Sample.Calculator\"")]
    public async Task ExportActionsWriteTheReportWhereTheDialogSaysAndRememberTheFolder(string action, string expected)
    {
      using var host = new CoverageWorkspaceHost();
      host.OpenCoveredSnapshot();

      // Rider's file dialog proposes the snapshot's name in the Documents folder at first
      Assert.True(host.Host.ExecuteAction(action, host.TreeContext()));
      Assert.Equal("Report has been successfully generated. Do you want to open it?", await host.Asked.Task.WaitAsync(TimeSpan.FromMinutes(1)));

      // Each host has its own Documents folder, so exactly one report named after the snapshot is
      // found.
      var report = File.ReadAllText(Directory.GetFiles(host.Documents, "snapshot.*").Single());
      Assert.Contains(expected, report);
      Assert.Contains("Greeter", report);
      var settings = host.Host.Shell.GetComponent<IGlobalSettingsProvider>();
      // The folder the report went to is kept as the next dialog's initial folder.
      Assert.Equal(host.Documents, settings.GetValue((ReportingFeatureSettings s) => s.InitialDirectory));
    }

    [Fact]
    public async Task QuickSearchAndTargetFrameworkPresentersFollowTheSnapshot()
    {
      using var host = new CoverageWorkspaceHost();
      host.OpenCoveredSnapshot();
      var search = host.Presentation.GetComponent<ICoverageTreeQuickSearchPresenter>();
      // "grtr" matches Greeter's letters in order, not necessarily adjacent.
      Assert.True(await search.PrepareQuickSearch("grtr"));
      // read on the main thread, as the tree's view model does: there a change of the tree's structure repeats the search
      var highlightings = Array.Empty<(int, int)>();
      host.Host.Shell.GetComponent<JetBrains.Application.Threading.IShellLocks>().Dispatcher.Invoke("Quick search", () =>
      {
        var greeter = search.QuickSearchMatchingSymbolIndices.Keys.Single();
        highlightings = search.GetQuickSearchHighlightings(greeter, "Greeter").Select(r => (r.Start, r.Length)).ToArray();
      });
      // Start and length in "Greeter": "Gr" at 0 (2), "t" at 4 (1), "r" at 6 (1).
      Assert.Equal(new[] { (0, 2), (4, 1), (6, 1) }, highlightings);

      var frameworks = host.Presentation.GetComponent<ITargetFrameworkFilterFeaturePresenter>();
      Assert.Equal(new[] { ".NETCoreApp,Version=v10.0" }, frameworks.AllItems.Select(f => f.UniqueString));
      Assert.False(frameworks.Visible.Value); // one framework: nothing to choose
      Assert.True(frameworks.AreAllSelected.Value);
    }

    [Fact]
    public void SnapshotSettingsAreKeptInAFileBesideTheSnapshot()
    {
      string snapshot;
      // The settings file is read only after the using block has disposed the host.
      using (var host = new CoverageWorkspaceHost())
      {
        host.OpenCoveredSnapshot();
        host.Presentation.GetComponent<ISnapshotPresentationState>().FlattenNamespaces.Value = true;
        snapshot = host.SnapshotPath;
      }
      // Named after the snapshot's full path plus ".settings".
      Assert.Contains("FlattenNamespaces", File.ReadAllText(snapshot + ".settings"));
    }

    [Fact]
    public void FilterSettingsGiveTheDefaultAttributeFiltersAndTheSystemModulesWhenAsked()
    {
      using var host = new CoverageWorkspaceHost();
      var accessor = host.Host.Shell.GetComponent<IFilterSettingsAccessor>();
      Assert.Contains("System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute", accessor.GetAttributeFilters().ExcludeFilters.Select(f => f.ClassMask));
      Assert.Contains("System.CodeDom.Compiler.GeneratedCodeAttribute", accessor.GetAttributeFilters().ExcludeFilters.Select(f => f.ClassMask));

      var changed = 0;
      accessor.FilterSettingsChanged.Advise(Lifetime.Eternal, _ => changed++);
      // An indexed value set to true under the filter string adds an include filter, here for
      // module App.
      host.Host.Shell.GetComponent<ISettingsStore>().BindToContextTransient(ContextRange.ApplicationWide)
        .SetIndexedValue(FilteringSettings.IncludeCoverageFiltersExpression, "App;*;*;*", true);
      Assert.True(changed > 0);
      accessor.AddExcludeCoverageFilters(new[] { new CoverageFilter("App", "*", "Sample.Greeter", "*") }); // the solution's

      var provider = host.Host.Shell.GetComponent<ICoverApplicationFiltersProvider>();
      var filters = provider.GetCoverageFilters();
      Assert.Equal(new[] { "App" }, filters.IncludeFilters.Select(f => f.ModuleMask));
      // The System.* exclusion comes from ExcludeSystemAssemblies, turned off below.
      Assert.Contains(filters.ExcludeFilters, f => f.ModuleMask == "System.*");
      Assert.Contains(filters.ExcludeFilters, f => f.ClassMask == "Sample.Greeter");

      host.Host.Shell.GetComponent<ISettingsStore>().BindToContextTransient(ContextRange.ApplicationWide)
        .SetValue(FilteringSettings.ExcludeSystemAssembliesExpression, false);
      Assert.DoesNotContain(provider.GetCoverageFilters().ExcludeFilters, f => f.ModuleMask == "System.*");
    }

    [Fact]
    public void FilterSettingsTellAChangeInTheOpenSolutionsLayer()
    {
      using var host = new CoverageWorkspaceHost();
      var accessor = host.Host.Shell.GetComponent<IFilterSettingsAccessor>();
      var changed = 0;
      accessor.FilterSettingsChanged.Advise(Lifetime.Eternal, _ => changed++);
      // A smart range on the solution's data context writes to the open solution's layer, not
      // application-wide.
      host.Host.Shell.GetComponent<ISettingsStore>().BindToContextTransient(ContextRange.Smart(host.Solution.ToDataContext()))
        .SetIndexedValue(FilteringSettings.IncludeCoverageFiltersExpression, "App;*;*;*", true);
      Assert.Contains("App", accessor.GetCoverageFilters().IncludeFilters.Select(f => f.ModuleMask));
      Assert.True(changed > 0);
    }

    [Theory]
    [InlineData("App;1.0;Sample.*;Add", true, "App;1.0;Sample.*;Add")]
    [InlineData("App;Sample.*;Add", false, null)]
    [InlineData("  ", false, null)]
    public void FilterSettingsStringsHaveFourParts(string text, bool parsed, string back)
    {
      // A failed parse leaves filter null, so ToSettingsString is not called and null is compared.
      Assert.Equal(parsed, CoverageFilterSettingsStringParser.TryParse(text, out CoverageFilter filter));
      Assert.Equal(back, filter?.ToSettingsString());
    }

    [Fact]
    public void OldXmlFiltersMigrateIntoTheFilteringSettingsWithoutTheDefaultAttributes()
    {
      using var host = new CoverageWorkspaceHost();
      var store = host.Host.Shell.GetComponent<ISettingsStore>().BindToContextTransient(ContextRange.ApplicationWide);
      // The old XML form; IsEnabled="False" becomes a false indexed value.
      store.SetValue(GlobalFilterSettingsManagerSettings.CoverageFilter,
        "<Filters><IncludeFilters><Filter ModuleMask=\"App\" /></IncludeFilters>" +
        "<ExcludeFilters><Filter ModuleMask=\"App\" ClassMask=\"Sample.Greeter\" IsEnabled=\"False\" /></ExcludeFilters></Filters>");
      store.SetValue(GlobalFilterSettingsManagerSettings.AttributeFilter,
        "<AttributeFilters><AttributeFilter ClassMask=\"System.CodeDom.Compiler.GeneratedCodeAttribute\" />" +
        "<AttributeFilter ClassMask=\"My.SkipAttribute\" /><AttributeFilter AssemblyOrModule=\"Old\" /></AttributeFilters>");

      host.Host.Shell.GetComponent<GlobalFilterSettingsManagerMigrateSettings>().Migrate((IContextBoundSettingsStoreImplementation) store);

      // Each read's default is the opposite of the expected value, so a missing key fails.
      Assert.True(store.GetIndexedValue(FilteringSettings.IncludeCoverageFiltersExpression, "App;*;*;*", null, false));
      Assert.False(store.GetIndexedValue(FilteringSettings.ExcludeCoverageFiltersExpression, "App;*;Sample.Greeter;*", null, true));
      Assert.True(store.GetIndexedValue(FilteringSettings.ExcludeAttributeFiltersExpression, "My.SkipAttribute", null, false));
      // The disabled filter is not among the accessor's exclude filters.
      Assert.DoesNotContain("App;*;Sample.Greeter;*", host.Host.Shell.GetComponent<IFilterSettingsAccessor>().GetCoverageFilters().ExcludeFilters.Select(f => f.ToSettingsString()));
    }
  }

  /// <summary>The tree of a snapshot open in the workspace, as its structure provider gives it.</summary>
  public sealed class CoverageSnapshotModelTree
  {
    public CoverageSnapshotModelTree(JetBrains.velriRo.Engine.CoverageSnapshotModel model) { Model = model; }

    public JetBrains.velriRo.Engine.CoverageSnapshotModel Model { get; }
    /// <summary>
    /// The model itself serves as the structure provider.
    /// </summary>
    public ICoverageTreeStructureProvider Provider => Model;
  }
}
