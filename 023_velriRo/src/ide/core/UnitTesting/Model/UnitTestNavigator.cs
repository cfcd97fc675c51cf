/*
 * Navigates the editor to the source location of a unit test element, using navigation options
 * built once from the main window popup context. The element's location is read under shell and
 * unit test read locks.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.PopupLayout;
using JetBrains.IDE;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Feature.Services.Navigation;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.UI.RichText;
using JetBrains.Util.Concurrency;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model
{
  [ShellComponent]
  internal class UnitTestNavigator : Interface.IUnitTestNavigator
  {
    private readonly IShellLocks myShellLocks;
    private readonly NavigationOptions myNavigationOptions;

    public UnitTestNavigator([NotNull] IMainWindowPopupWindowContext popupWindowContext, [NotNull] IShellLocks shellLocks)
    {
      myShellLocks = shellLocks;
      if (popupWindowContext == null)
        throw new ArgumentNullException(nameof(popupWindowContext));
      if (shellLocks == null)
        throw new ArgumentNullException(nameof(shellLocks));
      // Options are computed once here and shared by every navigation; they request foreground
      // activation of the target tab.
      myNavigationOptions = NavigationOptions.FromWindowContext(popupWindowContext.Source, (RichText) "Navigation", true, TabOptions.RequestForegroundActivation);
    }

    public Task<bool> TryNavigateTo(IUnitTestElement test)
    {
      // The shell, unit test and compilation context scopes are held only while the location is
      // read and navigation is started; they end when the method returns.
      using (myShellLocks.UsingReadLock())
      using (UT.ReadLock())
      using (CompilationContextCookie.GetExplicitUniversalContextIfNotSet())
      {
        // Only the first location is used; an element with none yields a completed task holding
        // false instead of navigating.
        var location = test.GetDisposition().Locations.FirstOrDefault();
        if (location == null)
          return Task.FromResult(false);
        var navigationPoint = new TextNavigationPoint(new ProjectFileTextRange(location.ProjectFile, location.NavigationRange, null));
        return navigationPoint.Navigate(myNavigationOptions);
      }
    }
  }
}
