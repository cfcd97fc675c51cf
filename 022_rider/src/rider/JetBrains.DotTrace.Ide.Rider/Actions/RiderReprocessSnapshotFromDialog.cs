/*
 * Adds a Reprocess Snapshot action, id 80602, that reuses the dialog-based opening base class but
 * selects the reprocessing scenario instead of plain opening.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.DotTrace.DataStructures.Other;
using JetBrains.DotTrace.Ide.Rider.Helpers.Actions;

#nullable disable
namespace JetBrains.DotTrace.Ide.Rider.Actions
{
  /// <summary>
  /// The zone marker limits it to internal visibility, and IInsertAfter puts it in
  /// RiderSnapshotListOpenFromDialog right after RiderOpenSnapshotFromDialog.
  /// </summary>
  [ZoneMarker(typeof(IInternalVisibilityZone))]
  [Action("", "Reprocess Snapshot", Id = 80602)]
  public class RiderReprocessSnapshotFromDialog : RiderOpenSnapshotFromDialogBase,
    IInsertAfter<RiderSnapshotListOpenFromDialog, RiderOpenSnapshotFromDialog>
  {
    protected override SnapshotOpeningScenario Scenario => SnapshotOpeningScenario.Reprocessing;
  }
}
