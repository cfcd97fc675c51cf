/*
 * Builds the dotTrace disk-management tab and publishes it to the Rider host. The controller
 * mirrors the ShowDiskManagementTab setting into the host's enabled flag. While the setting is on,
 * it places a new tab's control tree in host.RdHost.DiskManagementTab, and while it is off it
 * places null there. The tab keeps its own list of temporary snapshots, kept in step with the
 * recent-snapshots collection's add and remove events. It shows that list as a sortable, throttled
 * five-column grid with a context menu. Two link buttons open the storage options page and clear
 * the temporary snapshots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.Collections.Viewable;
using JetBrains.Application.UI.ActionsRevised.Loader;
using JetBrains.Application.UI.Options.OptionsDialog;
using JetBrains.Common.Util;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Common.Util.Units;
using JetBrains.DataFlow;
using JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions;
using JetBrains.DotTrace.Ide.Rider.Actions;
using JetBrains.DotTrace.Ide.Rider.Settings;
using JetBrains.IDE.UI.Extensions;
using JetBrains.IDE.UI.Extensions.Properties;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Rider.Model;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local.Snapshot
{
  [SolutionComponent]
  public class RiderDotTraceDiskManagementTabController
  {
    public RiderDotTraceDiskManagementTabController(
      Lifetime lifetime,
      RiderDotTraceHost host,
      IShellLocks locks,
      IRecentSnapshotsCollection snapshotsCollection,
      ActionGroupHost actionHost,
      IActionDefs actionDefs,
      BeControlsDataRuleProvider rootDataRuleProvider,
      ISettingsStore settingsStore,
      IOptionsDialogViewOwner optionsUtils,
      IRiderViewSettingsProvider riderViewSettingsProvider
    )
    {
      riderViewSettingsProvider.ShowDiskManagementTab.BindToRd(lifetime, host.RdHost.DiskManagementTabIsEnabled);
      // The tab is built on the lifetime passed to this callback rather than the component
      // lifetime, so each change of the setting gets its own tab tied to that value.
      riderViewSettingsProvider.ShowDiskManagementTab.SubscribeWithLifetimeSafe(lifetime, (settingLifetime, value) =>
      {
        host.RdHost.DiskManagementTab.Value = value
          ? new RiderDotTraceDiskManagementTab(settingLifetime, locks, snapshotsCollection,
            actionHost, actionDefs, rootDataRuleProvider, optionsUtils).Data
          : null;
      });
    }
  }
  
  public class RiderDotTraceDiskManagementTab
  {
    /// <summary>
    /// The culture is captured once at construction, and every size label in this tab is formatted
    /// with that instance.
    /// </summary>
    private readonly CultureInfo myCulture = CultureInfo.CurrentCulture;
    
    public BeControl Data { get; }
    
    public RiderDotTraceDiskManagementTab(
      Lifetime lifetime,
      IShellLocks locks,
      IRecentSnapshotsCollection snapshotsCollection,
      ActionGroupHost actionHost,
      IActionDefs actionDefs,
      BeControlsDataRuleProvider rootDataRuleProvider,
      IOptionsDialogViewOwner optionsUtils
    )
    {
      // This is the grid's backing list, and it only ever receives temporary snapshots.
      var snapshots = new ListEvents<SnapshotNode>(lifetime, "TempSnapshotsListEvents");
      // Initialization is forced before the AddRemove event is advised below.
      snapshotsCollection.ForceInitialize();
      snapshotsCollection.Snapshots.AddRemove.Advise(lifetime, args =>
      {
        var value = args.Value;
        switch (args.Action)
        {
          case AddRemove.Add:
            // Non-temporary snapshots are never added, so they never appear in the grid.
            if (value.IsTemporary)
              snapshots.Add(new SnapshotNode(value));
            break;
          case AddRemove.Remove:
            // Nodes are matched by IndexFilePath, not by reference, so every node wrapping that
            // path is dropped, duplicates included. Removing a non-temporary snapshot matches
            // nothing.
            snapshots.RemoveAll(n => n.IndexFilePath == value.IndexFilePath);
            break;
          default:
            throw new ArgumentOutOfRangeException();
        }
      });

      // The order must match the columns in treeConfiguration. Index 0 (last access date) is the
      // initial sort key, descending, so the most recently opened snapshot comes first.
      var comparersList = new Comparer<SnapshotNode>[]
      {
        Comparer<SnapshotNode>.Create((x, y) => x.LastAccessDate.Value.CompareTo(y.LastAccessDate.Value)),
        Comparer<SnapshotNode>.Create((x, y) => String.Compare(x.Name.Value, y.Name.Value, StringComparison.Ordinal)),
        Comparer<SnapshotNode>.Create((x, y) => String.Compare(x.ProfilingType, y.ProfilingType, StringComparison.Ordinal)),
        Comparer<SnapshotNode>.Create((x, y) => x.CreationDate.CompareTo(y.CreationDate)),
        Comparer<SnapshotNode>.Create((x, y) => x.Size.Value.CompareTo(y.Size.Value))
      };

      // Only the Snapshot column fills the spare width; the other columns size to their content.
      var treeConfiguration = new TreeConfiguration(
          ValueTuple.Create("Last Opened", new BeUnitSize(BeSizingType.Fit, 1), BeAlignment.Start),
          ValueTuple.Create("Snapshot", new BeUnitSize(BeSizingType.Fill, 1),
            BeAlignment.Start),
          ValueTuple.Create("Profiling Type", new BeUnitSize(BeSizingType.Fit, 1), BeAlignment.Start),
          ValueTuple.Create("Created", new BeUnitSize(BeSizingType.Fit, 1), BeAlignment.Start),
          ValueTuple.Create("Size", new BeUnitSize(BeSizingType.Fit, 1), BeAlignment.Start)
      )
        .EnableThrottlingAndSorting(
          lt => locks.GroupingEvents[Rgc.Invariant].CreateEvent(lt, "ArtifactsToUI", TimeSpan.FromMilliseconds(100)),
          comparersList,
          new JetBrains.Rider.Model.UIAutomation.SortKey(0, OrderBy.Descending)
        )
        .WithContextMenu(
          actionHost,
          actionDefs.GetActionId<RiderDiskManagementContextMenu>(),
          actionDefs.GetActionId<RiderOpenSnapshotFromList>()
        );
      
      // Each row yields its five labels in column order. LastAccessDate and Size are live
      // properties mapped with the row lifetime, so their labels refresh, while ProfilingType and
      // CreationDate are formatted once.
      var tree = snapshots.GetBeList(lifetime, new PresentListLine<SnapshotNode>((nodeLt, element, nodeProperties) => new List<BeControl>
        {
          element.LastAccessDate.Select(nodeLt, "LastAccessDateToString",
              datetime => HumanReadableTimePresenter.ConvertUtcToHumanReadableDateAndTime(datetime))
            .GetBeLabel(nodeLt).WithMargin(CellMargin()),
          element.Name.GetBeLabel(nodeLt).WithMargin(CellMargin()),
          element.ProfilingType.GetBeLabel().WithMargin(CellMargin()),
          HumanReadableTimePresenter.ConvertUtcToHumanReadableDateAndTime(element.CreationDate).GetBeLabel().WithMargin(CellMargin()),
          element.Size.Select(nodeLt, "FileSizeToString", a => FileSizeToStringConverter.Convert(a, myCulture))
            .GetBeLabel(nodeLt).WithMargin(CellMargin())
        }), treeConfiguration, "");
      
      // This exposes the selected rows to actions through DiskManagementDataRules.
      tree.RegisterDataRulesProvider(lifetime, rootDataRuleProvider, new DiskManagementDataRules());
      
      var mainGrid = BeControls.GetAutoGrid(GridOrientation.Vertical);
      var linksGrid = BeControls.GetAutoGrid();

      var manageStorageSettingsLink =
        BeControls.GetLinkButton("Manage storage settings", lifetime, () =>
          {
            optionsUtils.Show(new OptionsDialogParameters() { Page = "DotTraceVsGeneral" });
          });

      var clearTempSnapshots = BeControls.GetLinkButton("Clear all temporary snapshots", lifetime, () =>
        {
          // ToList materialises the filtered snapshots first, because TryRemoveSnapshot changes
          // the collection while the loop runs.
          foreach (var snapshot in snapshotsCollection.TempSnapshots.Where(sn => sn.IsTemporary).ToList())
            snapshotsCollection.TryRemoveSnapshot(snapshot, true, false);
        });

      // Both links get 4 px of margin at the top and right.
      linksGrid.AddElement(manageStorageSettingsLink.WithMargin(Margin(0, 4, 4, 0)));
      linksGrid.AddElement(clearTempSnapshots.WithMargin(Margin(0, 4, 4, 0)));

      mainGrid.AddElement(linksGrid);
      mainGrid.AddElement(
        BeControls
          .GetHeader("Storage contents", null, HeaderStyle.L1)
          .WithMargin(Margin(4, 0, 0, 0)));
      // Fill lets the grid take the vertical space left below the links and the header.
      mainGrid.AddElement(tree, sizingType: BeSizingType.Fill);
      
      Data = mainGrid;
    }

    /// <summary>
    /// Arguments are pixel values in left, top, right, bottom order.
    /// </summary>
    internal static BeMargin Margin(int left, int top, int right, int bottom)
    {
      return new BeMargin(
        new BeMarginItem(BeMarginType.Pixel, left),
        new BeMarginItem(BeMarginType.Pixel, top),
        new BeMarginItem(BeMarginType.Pixel, right),
        new BeMarginItem(BeMarginType.Pixel, bottom));
    }

    internal static BeMargin CellMargin()
    {
      // Cells get 4 px horizontally and 2 px vertically.
      return Margin(4, 2, 4, 2);
    }
    
    private class DiskManagementDataRules : BeTreeGridDataRuleProvider<SnapshotNode>
    {
      public override IEnumerable<IDataRule> GetDataRules(IEnumerable<SnapshotNode> nodes)
      {
        // A null or empty selection yields no rule at all.
        var list = nodes.AsList();
        if (list.IsNullOrEmpty())
          yield break;

        // Nodes without a RecentSnapshot are skipped, so the rule's list can be shorter than the
        // selection.
        var selection = list.SelectNotNull(node => node.RecentSnapshot);
        yield return JetBrains.Common.Util.Shell.Actions.DefaultDataRules.CreateDataRule<IReadOnlyList<IRecentSnapshot>>(DotTraceIdeDataConstants.Snapshots, selection.AsList());
      }
    }

    /// <summary>
    /// Name, LastAccessDate and Size share the snapshot's live properties, while the remaining
    /// values are copied once at creation.
    /// </summary>
    private class SnapshotNode
    {
      public IRecentSnapshot  RecentSnapshot { get; }

      public FileSystemPath IndexFilePath { get; }
      
      public IProperty<string> Name { get; }
    
      public IProperty<DateTime> LastAccessDate { get; }
    
      public IProperty<long> Size { get; }
    
      public string ProfilingType { get; }
    
      public DateTime CreationDate { get; }

      public SnapshotNode(IRecentSnapshot recentSnapshot)
      {
        RecentSnapshot = recentSnapshot;
        IndexFilePath = recentSnapshot.IndexFilePath;
        Name = recentSnapshot.Name;
        LastAccessDate = recentSnapshot.LastAccessDate;
        Size = recentSnapshot.Size;
        // The text "Unknown" is used when the snapshot reports no profiling type string.
        ProfilingType = recentSnapshot.GetProfilingTypeString() ?? "Unknown";
        CreationDate = recentSnapshot.StartTimeUtc;
      }
    }
  }
}
