/*
 * Declares the group that the all-target-frameworks profiling action inserts itself into. The
 * group is also a run-from-context action that uses the "Profile" provider. Its insert style
 * restricts it to the menu it is explicitly placed in, the session context menu's run-from-context
 * group.
 */
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.DotTrace.Ide.Core.Common.Icons;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Actions;

namespace JetBrains.dotTrace.Ide.Core.UnitTesting.Core.Actions
{
  [ActionGroup("UnitTest.SessionContextMenuProfileTestsFromContextAction", ActionGroupInsertStyles.OnlyInSpecifiedMenu,
    Description = "Profile Un&it Tests",
    Text = "Profile Un&it Tests", Icon = typeof(DotTraceThemedIcons.UtrProfile), Id = 335566614)]
  public class UnitTestSessionContextMenuProfileTestsFromContextAction : UnitTestRunFromContextAction,
    IInsertLast<UnitTestSessionContextMenuRunFromContextActionGroup>
  {
    protected override IHostProvider GetHostProvider()
    {
      return UnitTestHost.Instance.GetProvider("Profile");
    }
  }
}
