/*
 * Feeds the IDE's snapshot list view from recent profiling snapshots. The constructor picks a
 * source from the filter-by-solution option and mirrors it into a local snapshot list. Each
 * snapshot in that list becomes a list item, and item adds and removes are batched before they
 * reach the view's items. After each batch, and whenever the sort keys change, the view-to-model
 * map is rebuilt from the current items. Generated item ids are kept in an id map, which the
 * registered data rules use to resolve list selections back to snapshots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using JetBrains.Annotations;
using JetBrains.Application.Components;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.ActionsRevised.Loader;
using JetBrains.Collections.Viewable;
using JetBrains.DataFlow;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.DotTrace.Ide.Rider.Helpers.Actions;
using JetBrains.DotTrace.Ide.Rider.SnapshotsList;
using JetBrains.IDE.UI;
using JetBrains.IDE.UI.Extensions;
using JetBrains.IDE.UI.Extensions.DataRules;
using JetBrains.IDE.UI.Extensions.Properties;
using JetBrains.Lifetimes;
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Host.Platform.Icons;
using JetBrains.Rider.Model;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Common.Util;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Common.Util.Units;
using System.Drawing;

namespace JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local.Snapshot
{
  [SolutionComponent]
  public class RiderDotTraceSnapshotListProvider
  {
    private readonly IconHost myIconHost;
    private const string SnapshotsList = "SnapshotsList";
    private readonly GroupingEventForCollection<DotTraceSnapshotListItem> myGroupingEventForCollection;

    /// <summary>
    /// Maps each snapshot to the string id stored on its list item; it is filled on add, emptied on
    /// remove, and shared with the data rule provider.
    /// </summary>
    private readonly IdMap<IRecentSnapshot> myIdMap = new IdMap<IRecentSnapshot>();

    private readonly CultureInfo myCulture = CultureInfo.CurrentCulture;

    public RiderDotTraceSnapshotListProvider(Lifetime lifetime, RiderDotTraceHost host, IIdeIntegrationSolutionSettingsProvider integrationSettings,
      ISolutionSessionsProvider solutionSnapshots, IconHost iconHost, IActionDefs actionDefs,
      SolutionDataRulesProvider solutionDataRulesProvider, IShellLocks locks, IRecentSnapshotsCollection snapshotsCollection)
    {
      myIconHost = iconHost;

      var snapshotsView = new SnapshotsView(SnapshotsList, actionDefs.GetActionId<Actions.RiderSnapshotListContextMenu>());
      host.RdHost.SnapshotsView.Value = snapshotsView;

      var snapshots = new ListEvents<IRecentSnapshot>(lifetime, "SnapshotsCollection");
      // Each filter value gets its own lifetime, which ends when the value changes, so only one
      // source (solution snapshots or all recent ones) is bridged into the local list at a time.
      snapshotsView.FilterBySolution.View(lifetime, (optionLifetime, isFiltered) =>
      {
        if (isFiltered) solutionSnapshots.Snapshots.BridgeInto(optionLifetime, snapshots);
        else snapshotsCollection.Snapshots.BridgeInto(optionLifetime, snapshots);
      });
      integrationSettings.FilterSnapshotsBySolution.BindTwoWayRd(lifetime, snapshotsView.FilterBySolution);

      snapshotsCollection.ForceInitialize();

      // Adds and removes are queued and flushed to the view's items as one batch at most every 100
      // ms, instead of one UI update per snapshot.
      myGroupingEventForCollection = new GroupingEventForCollection<DotTraceSnapshotListItem>(lifetime, lt => locks.GroupingEvents[Rgc.Invariant].CreateEvent(lt, "ArtifactsToUI", TimeSpan.FromMilliseconds(100), null)) {TargetCollection = snapshotsView.Items};

      snapshots.View(lifetime, (nodeLifetime, snapshot) =>
      {
        OnArtefactAdd(snapshot);
        // A list item holds fixed values, so a changed access date or index-file state is shown by
        // removing the old item and building a fresh one.
        snapshot.LastAccessDate.Change.Advise_NoAcknowledgement(nodeLifetime,
          () =>
          {
            OnArtefactRemove(snapshot);
            OnArtefactAdd(snapshot);
          });
        snapshot.IsIndexFileExists.Change.Advise_NoAcknowledgement(nodeLifetime,
          () =>
          {
            OnArtefactRemove(snapshot);
            OnArtefactAdd(snapshot);
          });
        // When the snapshot leaves the local list, its item and its id go too.
        nodeLifetime.OnTermination(() => { OnArtefactRemove(snapshot); });
      });

      // Initial order is key 1, descending.
      snapshotsView.SortKeys.Value = new[]
      {
        new JetBrains.Rider.Model.UIAutomation.SortKey(1, OrderBy.Descending)
      };
      var comparers = new[]
      {
        Comparer<DotTraceSnapshotListItem>.Create((x, y) => x.IsTemporary.CompareTo(y.IsTemporary)),
        Comparer<DotTraceSnapshotListItem>.Create((x, y) => x.Date.CompareTo(y.Date)),
        Comparer<DotTraceSnapshotListItem>.Create((x, y) => string.Compare(x.Application, y.Application, StringComparison.Ordinal)),
        Comparer<DotTraceSnapshotListItem>.Create((x, y) => string.Compare(x.SnapshotType, y.SnapshotType, StringComparison.Ordinal)),
        Comparer<DotTraceSnapshotListItem>.Create((x, y) => x.Size.CompareTo(y.Size)),
        Comparer<DotTraceSnapshotListItem>.Create((x, y) => x.FileDoesNotExist.CompareTo(y.FileDoesNotExist)),
      };
      // The map has to follow every flushed batch as well as every sort change, or the view would
      // show stale positions.
      myGroupingEventForCollection.AfterOutgoingEvent = () => snapshotsView.ViewToModelMap.Value = 
        myGroupingEventForCollection.TargetCollection.BuildViewToModelMap(snapshotsView.SortKeys.Value, comparers);
      snapshotsView.SortKeys.Advise(lifetime, 
        keys => snapshotsView.ViewToModelMap.Value =
          myGroupingEventForCollection.TargetCollection.BuildViewToModelMap(keys, comparers));

      var dataRulesProvider = new SnapshotsListDataRuleProvider(myIdMap);
      solutionDataRulesProvider.RegisterDataRuleProvider(lifetime, SnapshotsList, dataRulesProvider.GetDataRules);
    }

    private void OnArtefactAdd(IRecentSnapshot obj)
    {
      var id = myIdMap.AddAndGenerateId(obj);
      var item = BuildItem(id, obj);
      myGroupingEventForCollection.EnqueueAdd(item);
    }

    private void OnArtefactRemove(IRecentSnapshot obj)
    {
      myIdMap.RemoveByNode(obj);
      // Items are matched by index file path rather than by id, so every item with that path is
      // dropped.
      myGroupingEventForCollection.EnqueueRemoveAll(item => obj.IndexFilePath.FullPath == item.Path);
    }

    private DotTraceSnapshotListItem BuildItem(string id, IRecentSnapshot artefact)
    {
      var snapshotPath = artefact.IndexFilePath.FullPath;
      var date = artefact.LastAccessDate.Value;
      var stringDate = date.ConvertUtcToHumanReadableDateAndTime();
      var type = artefact.GetProfilingTypeString();
      var name = artefact.Name.Value;
      var sizeInBytes = artefact.Size.Value;
      var size = FileSizeToStringConverter.Convert(sizeInBytes, myCulture);
      var icon = BuildIcon(artefact);
      // A missing profiling type shows as Unknown; the file-missing flag is the inverse of whether
      // the index file exists.
      if (type == null) type = "Unknown";
      return new DotTraceSnapshotListItem(id, date, stringDate, snapshotPath, icon, name, type, sizeInBytes, size, artefact.IsTemporary, !artefact.IsIndexFileExists.Value);
    }

    private IconModel BuildIcon(IRecentSnapshot snapshot)
    {
      var icon = snapshot.GetSmallAppTypeIcon();
      return myIconHost.Transform(icon);
    }
  }
}
