/*
 * Registers a "Cover All Tests" action for the unit test tree that runs tests through the host
 * provider registered under "Cover".
 */
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Actions;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Actions.CoverTests
{
  [Action("CoverAllTestsInCurrentTreeAction", "Cover All Tests")]
  public class CoverAllTestsInCurrentTreeAction : UnitTestRunTreeActionBase
  {
    protected override IHostProviderDescriptor GetHostProviderDescriptor()
    {
      return UnitTestHost.Instance.GetProviderDescriptor("Cover");
    }
  }
}
