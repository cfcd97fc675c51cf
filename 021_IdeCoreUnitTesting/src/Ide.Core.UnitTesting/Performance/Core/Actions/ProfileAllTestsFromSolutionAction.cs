/*
 * Solution-wide run action whose only change from its base class is the host. It scans the
 * registered host provider descriptors for a PerformanceHostProvider and returns the first one,
 * which can serve as an IHostProvider because that class implements both interfaces. If none is
 * registered, the result is null.
 */
using System.Linq;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.DotTrace.Ide.Core.Common.Icons;
using JetBrains.dotTrace.Ide.Core.UnitTesting.Core.UnitTestHostProvider;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Actions;

namespace JetBrains.dotTrace.Ide.Core.UnitTesting.Core.Actions
{
  [Action("Profile All Tests From Solution", Id = 4525,
    Icon = typeof(DotTraceThemedIcons.UtrProfileAll))]
  public class ProfileAllTestsFromSolutionAction : UnitTestRunSolutionActionsBase,
    IInsertLast<UnitTestRunSolutionActionsActionGroup>
  {
    protected override IHostProvider GetHostProvider()
    {
      return UnitTestHost.Instance.GetProviderDescriptors()
        .OfType<PerformanceHostProvider>()
        .FirstOrDefault();
    }
  }
}
