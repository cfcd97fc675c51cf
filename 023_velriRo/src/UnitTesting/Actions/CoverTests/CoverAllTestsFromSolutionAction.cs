/*
 * Adds a solution-wide test run action whose base class runs the tests through the host provider
 * looked up under the key "Cover". The action is appended last to the solution run actions group
 * and binds its own keyboard chords for both keymaps.
 */
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.velriRo.Ide.Core.Resources;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Actions;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Actions.CoverTests
{
  [Action("Co&ver All Tests from Solution", Icon = typeof(UnitTestingCoverageThemedIcons.CoverAll),
    VsShortcuts = new[] {"Control+U K", "Control+U Control+K"},
    IdeaShortcuts = new[] {"Control+T K", "Control+T Control+K"}, Id = 1998)]
  public class CoverAllTestsFromSolutionAction : UnitTestRunSolutionActionsBase,
    IInsertLast<UnitTestRunSolutionActionsActionGroup>
  {
    protected override IHostProvider? GetHostProvider()
    {
      return UnitTestHost.Instance.GetProvider("Cover");
    }
  }
}
