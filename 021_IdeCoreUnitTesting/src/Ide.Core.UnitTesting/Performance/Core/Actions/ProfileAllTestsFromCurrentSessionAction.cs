/*
 * Reuses the session run-all action from the unit-test framework and changes only the host
 * provider descriptor. It picks the one registered under "Profile", which is the ID
 * PerformanceHostProvider exposes, so the run goes through the profiling host.
 */
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.DotTrace.Ide.Core.Common.Icons;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Session.Actions;

namespace JetBrains.dotTrace.Ide.Core.UnitTesting.Core.Actions
{
    [Action("Profile All Tests From Current Session", Id = 8402,
        Icon = typeof(DotTraceThemedIcons.UtrProfileAll))]
    public class ProfileAllTestsFromCurrentSessionAction : UnitTestSessionRunAllActionBase, IInsertLast<UnitTestSessionRunAllActionGroup>
    {
        protected override IHostProviderDescriptor GetHostProviderDescriptor()
        {
            return UnitTestHost.Instance.GetProviderDescriptor("Profile");
        }
    }
}
