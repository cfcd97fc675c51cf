/*
 * Navigates from the declaration at the caret into the open profiler snapshot. The declaration can
 * be a lambda, function or property. The code takes the containing declared element, then resolves
 * the function viewer, the namespace tree manager and the navigation info provider from the data
 * context. Navigation chooses a matching algorithm by element kind and runs inside the namespace
 * tree callback. It gathers tree nodes for the algorithm's search names and filters them into
 * navigation points. A single point opens in the function viewer; otherwise a popup menu lets the
 * user choose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.DataContext;
using JetBrains.Application.UI.Controls;
using JetBrains.Application.UI.Controls.JetPopupMenu;
using JetBrains.Application.UI.PopupLayout;
using JetBrains.DataFlow;
using JetBrains.Common.Util.SignatureTree;
using JetBrains.DotTrace.DataStructures;
using JetBrains.DotTrace.Features.NamespaceTree;
using JetBrains.DotTrace.Features.SnapshotSelector.Selectors.DalAdapters;
using JetBrains.DotTrace.Ide.Core.Common.Navigation.Extensions;
using JetBrains.DotTrace.Ide.Core.Common.Navigation.ToSnapshot;
using JetBrains.DotTrace.Ide.Core.Common.Navigation.ToSnapshot.NavigationAlgorithm;
using JetBrains.DotTrace.Ide.Core.Common.SolutionComponents.Navigation;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.CSharp.DeclaredElements;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.ReSharper.Feature.Services.Navigation.ContextNavigation;
using JetBrains.ReSharper.Resources.Shell;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.DotTrace.Ide.Core.Common.ShellComponents.Navigation
{
  [ShellFeaturePartAttribute]
  public class SnapshotContextSearch : ISnapshotContextSearch
  {
    private const string NoMethodCallsFoundInOpenedSnapshot = "No method calls found in opened snapshot.";
    private const string NoOpenedSnapshot = "No active snapshot.";
    private const string SearchForSpecificImplementation = "Search for specific implementation.";

    /// <summary>
    /// A silent check: it returns true only when the caret is inside a supported declaration and
    /// all three profiler components are present.
    /// </summary>
    public bool IsAvailable(IDataContext context)
    {
      if (GetNavigationSource(context) == null)
        return false;
      return new NavigationData(context).IsValid();
    }

    public bool IsContextApplicable(IDataContext context)
    {
      return true;
    }

    /// <summary>
    /// Unlike IsAvailable, this reports failures to the user with context messages. Abstract
    /// functions are refused with a message asking for a specific implementation.
    /// </summary>
    public void Execute(IDataContext context)
    {
      var target = GetNavigationSource(context);
      if (target == null)
        return;
      if (target is IFunction {IsAbstract: true})
      {
        context.ShowContextMessage(SearchForSpecificImplementation);
        return;
      }

      var navigationData = new NavigationData(context);
      if (!navigationData.IsValid())
      {
        context.ShowContextMessage(NoOpenedSnapshot);
        return;
      }

      ExecuteImpl(navigationData, target);
    }

    private static void ExecuteImpl(NavigationData navigationData, IDeclaredElement element)
    {
      navigationData.Navigate(element);
    }

    /// <summary>
    /// Picks the matching strategy by element kind, and any other kind throws ArgumentException.
    /// GetNavigationSource only returns elements from lambda, function and property declarations.
    /// </summary>
    [NotNull]
    private static INavigationAlgorithm GetAlgorithm(IDeclaredElement element,
      INavigationInfoProviderMerged navigationInfoProvider)
    {
      if (element is IFunction)
        return new FunctionNavigationAlgorithm(navigationInfoProvider);
      if (element is IProperty)
        return new PropertyNavigationAlgorithm(navigationInfoProvider);
      if (element is IAnonymousMethod)
        return new LambdaNavigationAlgorithm(navigationInfoProvider);
      throw new ArgumentException(string.Format("Do not know how to navigate from {0}", element));
    }

    [CanBeNull]
    private static IDeclaredElement GetNavigationSource(IDataContext dataContext)
    {
      // Lambdas are tried first, so when both a lambda and a function declaration match the caret,
      // the lambda wins.
      var declaredElement1 = SnapshotContextSearch.GetContainingDecalaredElement<ILambdaExpression>(dataContext);
      if (declaredElement1 != null)
        return declaredElement1;
      var declaredElement2 = SnapshotContextSearch.GetContainingDecalaredElement<IFunctionDeclaration>(dataContext);
      if (declaredElement2 != null)
        return declaredElement2;
      return SnapshotContextSearch.GetContainingDecalaredElement<IPropertyDeclaration>(dataContext);
    }

    [CanBeNull]
    private static IDeclaredElement GetContainingDecalaredElement<TDeclaration>(IDataContext dataContext)
      where TDeclaration : class, IDeclaration
    {
      var selectedTreeNode =
        ContextNavigationUtil.GetSelectedTreeNode<TDeclaration>(dataContext);
      // Returns null when there is no selected declaration of this type or it has no declared
      // element.
      return selectedTreeNode == null || selectedTreeNode.DeclaredElement == null
        ? null
        : selectedTreeNode.DeclaredElement;
    }

    private static void NavigateToElementsImpl([NotNull] ISnapshotNamespaceTree namespaceTree,
      PopupWindowContextSource windowContext, FunctionViewer functionViewer, INavigationAlgorithm algorithm,
      IDeclaredElement element)
    {
      // For each search name from the algorithm, collects the namespace tree nodes with that name.
      // A null node list counts as empty.
      var points = from name in algorithm.GetSearchNames(element)
        from node in ToSafeEnumerable(namespaceTree.GetNodes(name))
        select node;
      var all = algorithm.GetMatchedNavigationPoints(element, points).ToList();
      // A single match opens directly. Zero or several matches go to the menu, which shows the
      // no-calls banner when there are none.
      if (all.Count == 1)
        functionViewer.Show(all[0].Fuid);
      else
        SnapshotContextSearch.ShowMenu(windowContext, functionViewer, all);
    }

    private static void ShowMenu(PopupWindowContextSource windowContext, FunctionViewer functionViewer,
      IEnumerable<NavigationPoint> points)
    {
      // The menu items are the navigation points themselves. Each shows the point's Name, and
      // clicking one opens its Fuid in the function viewer.
      var instance = Shell.Instance.GetComponent<JetPopupMenus>();
      var menu = instance.Create();
      menu.Caption.Value = WindowlessControlAutomation.Create("Select Declaration");
      menu.ItemKeys.AddRange((IEnumerable<object>) points);
      menu.PopupWindowContextSource = windowContext;
      menu.NoItemsBanner = WindowlessControlAutomation.Create(NoMethodCallsFoundInOpenedSnapshot);
      menu.DescribeItem.Advise((item =>
      {
        var key = (NavigationPoint) item.Key;
        item.Descriptor.Text = (RichText) key.Name;
        item.Descriptor.Style = MenuItemStyle.Enabled;
      }));
      menu.ItemClicked.Advise((key => functionViewer.Show(((NavigationPoint) key).Fuid)));
      // The modal menu is shown under a read lock. It runs automatically when it has exactly one
      // enabled item.
      using (ReadLockCookie.Create())
        instance.ShowModal(menu,
          JetPopupMenu.ShowWhen.NoItemsBannerIfNoItems | JetPopupMenu.ShowWhen.AutoExecuteIfSingleEnabledItem);
    }

    private static IEnumerable<T> ToSafeEnumerable<T>(IEnumerable<T> val)
    {
      if (val != null)
        return val;
      return (IEnumerable<T>) EmptyList<T>.Instance;
    }

    /// <summary>
    /// Captures the three components from the data context once. Any of them may be null, and
    /// IsValid reports that.
    /// </summary>
    private struct NavigationData
    {
      private readonly IDataContext myDataContext;
      private readonly FunctionViewer myFunctionViewer;
      private readonly INamespaceTreeBuildingManager myNamespaceTreeBuildingManager;
      private readonly INavigationInfoProviderMerged myNavigationInfoProvider;

      public NavigationData([NotNull] IDataContext dataContext)
      {
        myDataContext = dataContext;
        myFunctionViewer = dataContext.TryGetDotTraceComponent<FunctionViewer>();
        myNamespaceTreeBuildingManager = dataContext.TryGetDotTraceComponent<INamespaceTreeBuildingManager>();
        myNavigationInfoProvider = dataContext.TryGetDotTraceComponent<INavigationInfoProviderMerged>();
      }

      public bool IsValid()
      {
        return myFunctionViewer != null && myNamespaceTreeBuildingManager != null && myNavigationInfoProvider != null;
      }

      public void Navigate(IDeclaredElement element)
      {
        if (!IsValid())
          return;
        var algorithm = GetAlgorithm(element, myNavigationInfoProvider);
        var windowContext = myDataContext.GetData<PopupWindowContextSource>(UIDataConstants.PopupWindowContextSource);
        // Copied to locals because a lambda inside a struct instance member cannot capture this.
        var functionViewer = myFunctionViewer;
        // The search runs inside the callback, using the tree the building manager supplies.
        myNamespaceTreeBuildingManager.ExecuteWithNamespaceTree((tree =>
        {
          SnapshotContextSearch.NavigateToElementsImpl(tree, windowContext, functionViewer, algorithm, element);
        }));
      }
    }
  }
}
