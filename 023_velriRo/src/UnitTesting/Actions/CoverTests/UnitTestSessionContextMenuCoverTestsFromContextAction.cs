/*
 * Defines two actions for the unit test session's context menu, and both route runs through the
 * host provider found under the key "Cover". The first is a submenu action group placed last in
 * the session's run-from-context group. The second, a run-in-all-target-frameworks action, is
 * placed first inside that submenu, so the submenu class also serves as its parent group.
 */
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.velriRo.Ide.Core.Resources;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Actions;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Actions.CoverTests
{
  /// <summary>
  /// The attribute makes this class both a runnable context action and a submenu, so other actions
  /// can insert themselves into it by naming this type.
  /// </summary>
  [ActionGroup(ActionGroupInsertStyles.Submenu, Description = "Cover Un&it Tests", Text = "Cover Un&it Tests",
    Icon = typeof(UnitTestingCoverageThemedIcons.Cover), Id = 333566614)]
  public class UnitTestSessionContextMenuCoverTestsFromContextAction : UnitTestRunFromContextAction,
    IInsertLast<UnitTestSessionContextMenuRunFromContextActionGroup>
  {
    protected override IHostProvider? GetHostProvider()
    {
      return UnitTestHost.Instance.GetProvider("Cover");
    }
  }
  
  /// <summary>
  /// Inserting itself via IInsertFirst of the submenu class puts this entry at the top of the Cover
  /// submenu.
  /// </summary>
  [Action("&In all target frameworks", Id = 334164614, 
    Icon = typeof(UnitTestingCoverageThemedIcons.Cover))]
  public class UnitTestCoverInAllTargetFrameworks : UnitTestRunInAllTargetFrameworksBase,
    IInsertFirst<UnitTestSessionContextMenuCoverTestsFromContextAction>
  {
    protected override IHostProvider? GetHostProvider()
    {
      return UnitTestHost.Instance.GetProvider("Cover");
    }
  }
}
