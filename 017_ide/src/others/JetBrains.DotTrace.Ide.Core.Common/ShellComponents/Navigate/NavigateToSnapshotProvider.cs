/*
 * Adds a "Show in Performance Snapshot" entry to the navigate-from-here menu, backed by snapshot
 * context searches. The action id and menu title are fixed, and the entry sits in the Other group.
 * On execution only the first search given runs, and an empty set does nothing.
 */
namespace JetBrains.DotTrace.Ide.Core.Common.ShellComponents.Navigation
{
  using System.Collections.Generic;
  using System.Linq;

  using JetBrains.Application;
  using JetBrains.Application.DataContext;
  using JetBrains.DotTrace.Ide.Core.Common.Navigation.ToSnapshot;
  using JetBrains.ReSharper.Feature.Services.ActionsMenu;
  using JetBrains.ReSharper.Feature.Services.Navigation.ContextNavigation;

  [ContextNavigationProvider]
  public class NavigateToSnapshotProvider :
    ContextNavigationProviderBase<ISnapshotContextSearch>,
    INavigateFromHereProvider,
    IWorkflowProvider<ContextNavigation, NavigationActionGroup>
  {
    public NavigateToSnapshotProvider(IFeaturePartsContainer manager)
      : base(manager)
    {
    }

    protected override NavigationActionGroup ActionGroup => NavigationActionGroup.Other;

    protected override string GetActionId(IDataContext dataContext)
    {
      return "LocateInSnapshot";
    }

    protected override string GetNavigationMenuTitle(IDataContext dataContext)
    {
      return "Show in Performance Snapshot";
    }

    protected override void Execute(IDataContext dataContext, IEnumerable<ISnapshotContextSearch> searches, INavigationExecutionHost host)
    {
      searches.FirstOrDefault()?.Execute(dataContext);
    }
  }
}
