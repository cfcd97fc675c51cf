/*
 * Shows a text message to the user as a modal popup menu that has no items, so only the banner
 * with the message appears. The popup is placed using the data context's popup window source when
 * there is one, and it is shown while a read lock is held.
 */
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Controls.JetPopupMenu;
using JetBrains.Application.UI.DataContext;
using JetBrains.Application.UI.PopupLayout;
using JetBrains.DotTrace.DataStructures;
using JetBrains.ReSharper.Resources.Shell;

namespace JetBrains.DotTrace.Ide.Core.Common.Navigation.Extensions
{
  public static class DataContextExtensions
  {
    public static void ShowContextMessage(this IDataContext dataContext, string message)
    {
      var menus = dataContext.GetDotTraceComponent<JetPopupMenus>();
      var menu = menus.Create();
      var contextSource = dataContext.GetData(UIDataConstants.PopupWindowContextSource);
      if (contextSource != null)
      {
        menu.PopupWindowContextSource = contextSource;
      }

      menu.NoItemsBanner = JetBrains.Application.UI.Controls.WindowlessControlAutomation.Create(message);
      using (ReadLockCookie.Create())
      {
        // NoItemsBannerIfNoItems makes the menu show the banner because nothing was added to it.
        // The null argument passes no extra options.
        menus.ShowModal(menu, JetPopupMenu.ShowWhen.NoItemsBannerIfNoItems, null);
      }
    }
  }
}
