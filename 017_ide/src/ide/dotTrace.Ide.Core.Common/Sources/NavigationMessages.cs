/*
 * Reports navigation failures either as status bar text or as a modal popup menu. The popup has no
 * items and shows only a banner holding the error text.
 */
using JetBrains.Application.StdApplicationUI.StatusBars;
using JetBrains.Application.UI.Controls;
using JetBrains.Application.UI.Controls.JetPopupMenu;
using JetBrains.Lifetimes;
using JetBrains.ReSharper.Resources;

namespace JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions
{
  public static class NavigationMessages
  {
    private const string NoSourceFound = "No source code found for selected method";
    private const string ResharperIsNotAvailable = "Resharper is required for navigation to work";
    private const string MoreThanOneDestination = "More than one destination found in source code";

    public static void ShowNoSourceFound(IStatusBar statusBar)
    {
      // Existing status text is cleared before the new message is set.
      statusBar.ClearText();
      statusBar.SetText(NoSourceFound, true);
    }

    public static void ShowMultipleDestinations(IStatusBar statusBar)
    {
      statusBar.ClearText();
      statusBar.SetText(MoreThanOneDestination, true);
    }

    public static void ShowResharperUnavailable(JetPopupMenus jetPopupMenus)
    {
      ShowErrorInPopup(jetPopupMenus, ResharperIsNotAvailable);
    }

    public static void ShowErrorInPopup(JetPopupMenus jetPopupMenus, string errorText)
    {
      // When no popup menu service is available, the error is silently dropped.
      if (jetPopupMenus == null)
        return;

      // The callback adds no items, so with NoItemsBannerIfNoItems the menu's only content is the
      // banner built from errorText.
      jetPopupMenus.ShowModal(JetPopupMenu.ShowWhen.NoItemsBannerIfNoItems, delegate(Lifetime l, JetPopupMenu m) {
        m.NoItemsBanner = WindowlessControlAutomation.Create(errorText);
      });
    }

    public static void ShowNoSourceFound(JetPopupMenus jetPopupMenus)
    {
      ShowErrorInPopup(jetPopupMenus, NoSourceFound);
    }
  }
}
