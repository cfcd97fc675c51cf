/*
 * Context-menu action, inserted at the end of three menu groups, that runs the tests in the
 * current context through the provider registered under "Profile", the ID of
 * PerformanceHostProvider. All selection and launching logic comes from
 * UnitTestRunFromContextAction.
 */
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.DotTrace.Ide.Core.Common.Icons;
using JetBrains.ReSharper.Feature.Services.Actions;
using JetBrains.ReSharper.Feature.Services.Menu;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Actions;

namespace JetBrains.dotTrace.Ide.Core.UnitTesting.Core.Actions
{
    [Action("Profile Unit Tests", Icon = typeof(DotTraceThemedIcons.UtrProfile), Id = 9267)]
    public class ProfileTestsInCurrentContextAction : UnitTestRunFromContextAction,
        IInsertLast<IntoSolutionItemGroup_Test>,
        IInsertLast<UnitTestContextMenuActionGroup>,
        IInsertLast<UnitTestRunFromContextActionGroup>
    {
        protected override IHostProvider GetHostProvider()
        {
          return UnitTestHost.Instance.GetProvider("Profile");
        }
    }
}
