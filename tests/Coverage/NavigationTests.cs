using System;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.PopupLayout;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.DataContext;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Feature.Services.Navigation;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.velriRo.Interactive.Core.CoverageTree.Model.Interface;
using JetBrains.velriRo.Interactive.Core.CoverageTree.Presenters.Interface;
using JetBrains.velriRo.Shared.LightContainer;
using JetBrains.velriRo.Workspace.Contract.CoverageTree;
using Xunit;

namespace Tests.Coverage
{
  /// <summary>Navigation (023) between the code and the coverage tree of the covered sample, and to a test.</summary>
  [Collection("One shell")]
  public class NavigationTests
  {
    [Fact]
    public async Task TheCaretsMethodIsLocatedInTheCoverageTreeAndTheTreesNodeInTheCode()
    {
      using var host = new CoverageWorkspaceHost();
      var model = host.OpenCoveredSnapshot();
      using var lifetime = new LifetimeDefinition();
      var (document, _) = await DocumentCoverageMarkupTests.MarkupOf(host.Solution, host.Workspace, "Calculator.cs", lifetime.Lifetime);
      var navigated = host.Host.Shell.GetComponent<NavigationManager>().Navigated;

      // "Navigate To | Coverage Tree" with the caret in Add's body selects Add's node in the tree
      var selected = new TaskCompletionSource<CoverageNodeId>(TaskCreationOptions.RunContinuationsAsynchronously);
      // Subscribed before the action runs, so the selection request is not missed; only the first
      // is kept.
      host.Presentation.TryGetComponent<ICoverageNodesSelector>().SelectCoverageNodeRequested.Advise(lifetime.Lifetime, id => selected.TrySetResult(id));
      // The caret sits at the first "a + b", inside Add's body.
      var caret = new DocumentOffset(document, document.Buffer.ToString().IndexOf("a + b", StringComparison.Ordinal));
      Assert.True(host.Host.ExecuteAction("CoverageTree.Locate", new DataContext(((Solution) host.Solution).Container)
        .Add(DocumentModelDataConstants.EDITOR_CONTEXT, new DocumentEditorContext(caret))));
      var selectedId = await selected.Task.WaitAsync(TimeSpan.FromMinutes(1));
      // The selected id must belong to exactly one node of the tree.
      var node = model.Root.SelfAndDescendants.Single(n => n.Id == selectedId);
      Assert.Equal(("Sample.Calculator", "Add"), (node.Class, node.Function));

      // the node goes back to Add's declaration
      var reached = new TaskCompletionSource<ProjectFileTextRange>(TaskCreationOptions.RunContinuationsAsynchronously);
      // TrySetResult keeps the first navigation only.
      navigated.Advise(lifetime.Lifetime, range => reached.TrySetResult(range));
      var navigation = host.Workspace.SnapshotContainer.Value.GetComponent<ICoverageTreeNavigationService>();
      Assert.True(await navigation.TryLocateCoverageNodeInCodeAsync(node.Id, new PopupWindowContextSource()));
      var place = await reached.Task;
      // The expected offset is where the first "Add(" of the file starts.
      Assert.Equal(("Calculator.cs", document.Buffer.ToString().IndexOf("Add(", StringComparison.Ordinal)), (place.File.Name, place.Offset));

      // a test goes to its method
      var test = host.Solution.GetComponent<UnitTestElementsSource>().GetElements().Single(t => t.ShortName == "Adds");
      var toTest = new TaskCompletionSource<ProjectFileTextRange>(TaskCreationOptions.RunContinuationsAsynchronously);
      // A second subscription: the first source is already done and ignores this navigation.
      navigated.Advise(lifetime.Lifetime, range => toTest.TrySetResult(range));
      Assert.True(await host.Host.Shell.GetComponent<IUnitTestNavigator>().TryNavigateTo(test));
      Assert.Equal("CalculatorTests.cs", (await toTest.Task).File.Name);
    }
  }
}
