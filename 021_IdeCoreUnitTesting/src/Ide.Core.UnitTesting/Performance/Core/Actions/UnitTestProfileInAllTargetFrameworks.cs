/*
 * Action inserted first into the session context-menu profiling group that keeps the inherited
 * all-target-frameworks run behaviour. It only replaces the host provider with the one registered
 * under "Profile".
 */
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.DotTrace.Ide.Core.Common.Icons;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Actions;

namespace JetBrains.dotTrace.Ide.Core.UnitTesting.Core.Actions
{
  [Action("UnitTest.ProfileTestsInAllTargetFrameworks", "&In all target frameworks", Id = 336164614,
    Icon = typeof(DotTraceThemedIcons.UtrProfile))]
  public class UnitTestProfileInAllTargetFrameworks : UnitTestRunInAllTargetFrameworksBase,
    IInsertFirst<UnitTestSessionContextMenuProfileTestsFromContextAction>
  {
    protected override IHostProvider GetHostProvider()
    {
      return UnitTestHost.Instance.GetProvider("Profile");
    }
  }
}
