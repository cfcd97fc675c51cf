/*
 * Defines the executable Open action, id 80501, with Enter as its default shortcut; all behaviour
 * is inherited.
 */
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.DotTrace.Ide.Rider.Helpers.Actions;

namespace JetBrains.DotTrace.Ide.Rider.Actions
{
  [Action("", "Open", Id = 80501,
      DefaultShortcutText = "Enter")]
  public class RiderOpenSnapshotFromList : RiderOpenSnapshotFromListBase, IExecutableAction
  {
  }
}
