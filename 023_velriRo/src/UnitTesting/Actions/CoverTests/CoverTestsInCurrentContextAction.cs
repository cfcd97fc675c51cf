/*
 * Adds a run-from-context action that runs the tests picked by the current context through the
 * host provider found under the key "Cover". Through its insertion interfaces it appears last in
 * the solution item test group and the unit test context menu, and first in the run-from-context
 * group.
 */
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.velriRo.Ide.Core.Resources;
using JetBrains.ReSharper.Feature.Services.Actions;
using JetBrains.ReSharper.Feature.Services.Menu;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Actions;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Actions.CoverTests
{
  [Action("Cover Un&it Tests", Icon = typeof(UnitTestingCoverageThemedIcons.Cover),
    VsShortcuts = new[] { "Control+U H", "Control+U Control+H" },
    IdeaShortcuts = new[] { "Control+T H", "Control+T Control+H" }, Id = 5286)]
  public class CoverTestsInCurrentContextAction : UnitTestRunFromContextAction, IInsertLast<IntoSolutionItemGroup_Test>,
    IInsertLast<UnitTestContextMenuActionGroup>, IInsertFirst<UnitTestRunFromContextActionGroup>
  {
    protected override IHostProvider? GetHostProvider()
    {
      // The base class calls this to get the provider, and the lookup goes through
      // UnitTestHost.Instance on each call.
      return UnitTestHost.Instance.GetProvider("Cover");
    }
  }
}
