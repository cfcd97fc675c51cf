/*
 * Defines the Open Snapshot action, id 80601, which inherits its dialog-based behaviour and picks
 * the plain opening scenario.
 */
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.DotTrace.DataStructures.Other;
using JetBrains.DotTrace.Ide.Rider.Helpers.Actions;

namespace JetBrains.DotTrace.Ide.Rider.Actions
{
  [Action("", "Open Snapshot", Id = 80601)]
  public class RiderOpenSnapshotFromDialog : RiderOpenSnapshotFromDialogBase
  {
    protected override SnapshotOpeningScenario Scenario => SnapshotOpeningScenario.Opening;
  }
}
