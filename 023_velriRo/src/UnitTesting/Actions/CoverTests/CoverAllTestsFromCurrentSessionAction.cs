/*
 * Adds a unit test session action that lets the session run-all base class run the session's tests
 * through the host provider descriptor looked up under the key "Cover". The action is inserted
 * first in the session run-all group and has its own Visual Studio and IntelliJ keyboard chords.
 */
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.velriRo.Ide.Core.Resources;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Session.Actions;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Actions.CoverTests
{
  [Action("Cover All Tests from Current Session", Icon = typeof(UnitTestingCoverageThemedIcons.CoverAll),
    VsShortcuts = new[] {"Control+U I", "Control+U Control+I"},
    IdeaShortcuts = new[] {"Control+T I", "Control+T Control+I"}, Id = 6698)]
  internal class CoverAllTestsFromCurrentSessionAction : UnitTestSessionRunAllActionBase,
    IInsertFirst<UnitTestSessionRunAllActionGroup>
  {
    protected override IHostProviderDescriptor? GetHostProviderDescriptor()
    {
      return UnitTestHost.Instance.GetProviderDescriptor("Cover");
    }
  }
}
