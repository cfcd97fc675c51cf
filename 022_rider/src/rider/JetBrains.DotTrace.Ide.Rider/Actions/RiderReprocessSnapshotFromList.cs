/*
 * Adds an executable Reprocess Snapshot action, id 80502, that reuses the list-based opening base
 * class but selects the reprocessing scenario instead of plain opening.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.DotTrace.DataStructures.Other;
using JetBrains.DotTrace.Ide.Rider.Helpers.Actions;

#nullable enable
namespace JetBrains.DotTrace.Ide.Rider.Actions
{
  /// <summary>
  /// The zone marker limits it to internal visibility, and IInsertAfter puts it in
  /// RiderSnapshotListContextMenu right after RiderOpenSnapshotFromList.
  /// </summary>
  [ZoneMarker(typeof(IInternalVisibilityZone))]
  [Action("", "Reprocess Snapshot", Id = 80502)]
  public class RiderReprocessSnapshotFromList : RiderOpenSnapshotFromListBase, IExecutableAction,
    IInsertAfter<RiderSnapshotListContextMenu, RiderOpenSnapshotFromList>
  {
    protected override SnapshotOpeningScenario Scenario => SnapshotOpeningScenario.Reprocessing;
  }
}
