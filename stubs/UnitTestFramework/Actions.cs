// Stand-in for the unit test framework's actions (JetBrains.ReSharper.UnitTestFramework.Actions, .Session.Actions): run
// the tests of the context (those selected in the data context, else the test method or class at the caret), of the
// solution, of the session or tree shown, each with the host provider its subclass names; and the menus they go into.
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.DataContext;
using JetBrains.ReSharper.Feature.Services.Navigation.ContextNavigation;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.ReSharper.UnitTestFramework.Launch;

namespace JetBrains.ReSharper.UnitTestFramework
{
  public static class UnitTestDataConstants
  {
    /// <summary>The tests selected (in the tests tree, or of a session).</summary>
    public static readonly DataConstant<IUnitTestElement[]> Elements = new DataConstant<IUnitTestElement[]>("UnitTestElements");

    /// <summary>The launch an action started, for the one who asked for it.</summary>
    public static readonly DataConstant<List<IUnitTestLaunch>> Launches = new DataConstant<List<IUnitTestLaunch>>("UnitTestLaunches");
  }
}

namespace JetBrains.ReSharper.UnitTestFramework.Actions
{
  /// <summary>Runs tests with a host provider: available when the provider is and there are tests to run.</summary>
  public abstract class UnitTestRunActionBase : IExecutableAction
  {
    protected abstract IHostProvider HostProvider { get; }

    protected abstract IEnumerable<IUnitTestElement> GetElements(IDataContext context, UnitTestElementsSource elements);

    private List<IUnitTestElement> Runnable(IDataContext context, IHostProvider provider)
    {
      var solution = context.GetData(ProjectModelDataConstants.SOLUTION);
      if (solution == null || provider == null || provider.GetAvailability() != HostProviderAvailability.Available) return new List<IUnitTestElement>();
      return GetElements(context, solution.GetComponent<UnitTestElementsSource>())
        .Where(element => provider.GetAvailability(element) == HostProviderAvailability.Available).ToList();
    }

    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate) => Runnable(context, HostProvider).Count > 0;

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var provider = HostProvider;
      var launch = context.GetData(ProjectModelDataConstants.SOLUTION).GetComponent<UnitTestLauncher>().Launch(Runnable(context, provider), provider);
      context.GetData(UnitTestDataConstants.Launches)?.Add(launch);
    }

    /// <summary>The tests selected, else those of the test method, or of the class, at the caret.</summary>
    protected static IEnumerable<IUnitTestElement> FromContext(IDataContext context, UnitTestElementsSource elements)
    {
      var selected = context.GetData(UnitTestDataConstants.Elements);
      if (selected != null) return selected;
      var declaration = ContextNavigationUtil.GetSelectedTreeNode<IDeclaration>(context);
      for (; declaration != null; declaration = declaration.GetContainingNode<IDeclaration>())
      {
        var name = declaration.DeclaredElement is IMethod method ? method.GetContainingType().GetClrName().FullName.Replace('+', '.') + "." + method.ShortName
          : declaration.DeclaredElement is ITypeElement type ? type.GetClrName().FullName.Replace('+', '.') + "." : null;
        var found = name == null ? new List<IUnitTestElement>() : elements.GetElements().Where(e => e.Id.Id == name || name.EndsWith(".") && e.Id.Id.StartsWith(name)).ToList();
        if (found.Count > 0) return found;
      }
      return Enumerable.Empty<IUnitTestElement>();
    }
  }

  /// <summary>Runs the tests of the context with the provider.</summary>
  public abstract class UnitTestRunFromContextAction : UnitTestRunActionBase
  {
    protected abstract IHostProvider GetHostProvider();
    protected override IHostProvider HostProvider => GetHostProvider();

    /// <summary>Of the tests, those of the project's first framework.</summary>
    protected override IEnumerable<IUnitTestElement> GetElements(IDataContext context, UnitTestElementsSource elements) =>
      FromContext(context, elements).Where(element => Equals(element.Id.TargetFrameworkId, element.Id.Project.TargetFrameworkIds.FirstOrDefault()));
  }

  /// <summary>Runs the tests of the context in every framework of their projects.</summary>
  public abstract class UnitTestRunInAllTargetFrameworksBase : UnitTestRunActionBase
  {
    protected abstract IHostProvider GetHostProvider();
    protected override IHostProvider HostProvider => GetHostProvider();
    protected override IEnumerable<IUnitTestElement> GetElements(IDataContext context, UnitTestElementsSource elements) => FromContext(context, elements);
  }

  /// <summary>Runs every test of the solution.</summary>
  public abstract class UnitTestRunSolutionActionsBase : UnitTestRunActionBase
  {
    protected abstract IHostProvider GetHostProvider();
    protected override IHostProvider HostProvider => GetHostProvider();
    protected override IEnumerable<IUnitTestElement> GetElements(IDataContext context, UnitTestElementsSource elements) => elements.GetElements();
  }

  /// <summary>Runs the tests of the tests tree shown (those in the data context).</summary>
  public abstract class UnitTestRunTreeActionBase : UnitTestRunActionBase
  {
    protected abstract IHostProviderDescriptor GetHostProviderDescriptor();
    protected override IHostProvider HostProvider => GetHostProviderDescriptor()?.Provider;

    protected override IEnumerable<IUnitTestElement> GetElements(IDataContext context, UnitTestElementsSource elements) =>
      context.GetData(UnitTestDataConstants.Elements) ?? new IUnitTestElement[0];
  }

  [ActionGroup(ActionGroupInsertStyles.Embedded)] public class UnitTestRunSolutionActionsActionGroup : IAction { }
  [ActionGroup(ActionGroupInsertStyles.Embedded)] public class UnitTestContextMenuActionGroup : IAction { }
  [ActionGroup(ActionGroupInsertStyles.Embedded)] public class UnitTestRunFromContextActionGroup : IAction { }
  [ActionGroup(ActionGroupInsertStyles.Embedded)] public class UnitTestSessionContextMenuRunFromContextActionGroup : IAction { }
}

namespace JetBrains.ReSharper.UnitTestFramework.Session.Actions
{
  using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
  using JetBrains.ReSharper.UnitTestFramework.Actions;

  /// <summary>Runs every test of the session shown (those in the data context).</summary>
  public abstract class UnitTestSessionRunAllActionBase : UnitTestRunTreeActionBase { }

  [ActionGroup(ActionGroupInsertStyles.Embedded)] public class UnitTestSessionRunAllActionGroup : IAction { }
}

namespace JetBrains.ReSharper.Feature.Services.Menu
{
  using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;

  /// <summary>The solution explorer's "Unit Tests" group of a project's context menu.</summary>
  [ActionGroup(ActionGroupInsertStyles.Embedded)] public class IntoSolutionItemGroup_Test : IAction { }
}
