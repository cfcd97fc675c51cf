/*
 * Registers a Rider options page titled "Filtering", nested under the page whose id is
 * RiderVelriRoOptionsPage.PageId, and adds no behaviour of its own: the constructor passes every
 * injected service, including a solution that defaults to null, unchanged to
 * BaseVelriRoFilteringOptionsPage.
 */
using JetBrains.Application.BuildScript.Application;
using JetBrains.Application.UI.Help;
using JetBrains.Application.UI.Options;
using JetBrains.Application.UI.Options.OptionsDialog;
using JetBrains.velriRo.Ide.Core.FilterManagement.Options;
using JetBrains.velriRo.Shared.Resources;
using JetBrains.IDE.UI;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;

namespace JetBrains.velriRo.RiderPlugin.Backend.Options
{
  [OptionsPage(PageId, "Filtering", typeof(VelriRoProductThemedIcons.VelriRo), ParentId = RiderVelriRoOptionsPage.PageId)]
  public class RiderVelriRoFilteringOptionsPage : BaseVelriRoFilteringOptionsPage
  {
    /// <summary>
    /// Declared with new to hide the base class's PageId, so the attribute above and any child page
    /// refer to this page's own id.
    /// </summary>
    public new const string PageId = "RiderVelriRoFilteringPageId";

    public RiderVelriRoFilteringOptionsPage(Lifetime lifetime, OptionsPageContext optionsPageContext,
      OptionsSettingsSmartContext optionsSettingsSmartContext, IDialogHost dialogHost, IIconHost iconHost,
      IWindowBranding windowBranding, HelpSystem helpSystem, ISolution solution = null)
      : base(lifetime, optionsPageContext, optionsSettingsSmartContext, dialogHost, iconHost, windowBranding,
        helpSystem, solution)
    {
    }
  }
}
