/*
 * Tree action labelled "Profile All Tests" that keeps the inherited run-tree behaviour and only
 * swaps in the host provider descriptor looked up by the "Profile" ID.
 */
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Actions;

namespace JetBrains.dotTrace.Ide.Core.UnitTesting.Core.Actions
{
  [Action("ProfilerAllTestsInCurrentTreeAction", "Profile All Tests")]
  public class ProfilerAllTestsInCurrentTreeAction : UnitTestRunTreeActionBase
  {
    protected override IHostProviderDescriptor GetHostProviderDescriptor()
    {
      return UnitTestHost.Instance.GetProviderDescriptor("Profile");
    }
  }
}
