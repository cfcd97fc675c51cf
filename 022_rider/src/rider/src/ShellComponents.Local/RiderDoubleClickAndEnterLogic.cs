/*
 * Reuses IdeDoubleClickAndEnterLogic with the lifetime, popup menus and active snapshot tracker
 * passed unchanged to the base. It overrides only the action text shown for a selection.
 */
using JetBrains.Application;
using JetBrains.Application.UI.Controls.JetPopupMenu;
using JetBrains.DotTrace.DataStructures.CallTree.Actions;
using JetBrains.DotTrace.DataStructures.ViewModelSharedInterfaces;
using JetBrains.DotTrace.Ide.Core.Common.ShellComponents;
using JetBrains.Lifetimes;

namespace JetBrains.DotTrace.Ide.Rider.ShellComponents
{
  [ShellComponent]
  public class RiderDoubleClickAndEnterLogic : IdeDoubleClickAndEnterLogic
  {
    public RiderDoubleClickAndEnterLogic(
      Lifetime lifetime,
      JetPopupMenus popupMenus,
      IActiveSnapshotComponentTracker activeSnapshotComponentTracker) :
      base(lifetime, popupMenus, activeSnapshotComponentTracker)
    {
    }


    /// <summary>
    /// The selection is ignored, so every selection gets the same label.
    /// </summary>
    public override string GetActionText(CurrentSelection selection)
    {
      return "Jump to Source";
    }
  }
}
