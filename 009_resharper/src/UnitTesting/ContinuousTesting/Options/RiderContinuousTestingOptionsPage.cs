/*
 * Builds the Continuous Testing options page under the unit testing page, using radio and check
 * options bound to ContinuousTestingSettings. The trigger-mode choice comes first. The build-scope
 * choice below it stays enabled only while the edited trigger mode is Save, because that value is
 * flowed into the option's Enabled property. A shadow-copy choice follows, and a Psi-based
 * detection switch is added only in internal mode.
 */
using JetBrains.Application;
using JetBrains.Application.Environment.Helpers;
using JetBrains.Application.Environment.RunsProducts;
using JetBrains.Application.UI.Options;
using JetBrains.Application.UI.Options.OptionsDialog;
using JetBrains.Application.UI.Options.OptionsDialog.SimpleOptions.ViewModel;
using JetBrains.Application.UI.Options.PropertyGrid;
using JetBrains.DataFlow;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting.Settings;
using JetBrains.velriRo.Shared.Resources;
using JetBrains.IDE.UI.Extensions;
using JetBrains.IDE.UI.Options;
using JetBrains.Lifetimes;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.UI.RichText;

namespace JetBrains.velriRo.RiderPlugin.Backend.UnitTesting.ContinuousTesting.Options
{
  [OptionsPage(PageId, "Continuous Testing", typeof(VelriRoProductThemedIcons.VelriRo), ParentId = "UnitTesting")]
  public class RiderContinuousTestingOptionsPage : BeSimpleOptionsPage
  {
    private const string PageId = "RiderVelriRoContinuousTestingPageId";

    public RiderContinuousTestingOptionsPage(
      Lifetime lifetime,
      OptionsPageContext optionsPageContext,
      OptionsSettingsSmartContext optionsSettingsSmartContext,
      ProductConfigurations productConfigurations
    ) : base(lifetime, optionsPageContext, optionsSettingsSmartContext, false)
    {
      // Each RadioOptionPoint pairs a stored enum value with its label, and picking one writes
      // that value to TriggerMode.
      AddRadioOption((ContinuousTestingSettings s) => s.TriggerMode,
        "Automatically start tests in continuous testing sessions on:",
        new RadioOptionPoint(ContinuousTestingTriggerMode.WithBuild, "Build"),
        new RadioOptionPoint(ContinuousTestingTriggerMode.Save, "Save")
      );
      // The two nested indents place the build-scope group visually under the Save choice above
      // it.
      using (Indent())
      using (Indent())
      {
        var buildMode = AddRadioOption((ContinuousTestingSettings s) => s.BuildMode,
          "On Save, automatically build:",
          new RadioOptionPoint(ContinuousTestingBuildMode.OnlyContinuousTestingSessionProjects,
            "Only projects related to continuous testing sessions"),
          new RadioOptionPoint(ContinuousTestingBuildMode.IncludeCoverageRelatedProjects,
            "Projects related to continuous testing sessions and projects included in coverage analysis"),
          new RadioOptionPoint(ContinuousTestingBuildMode.WholeSolution, "All projects in solution")
        );

        // The value is read from the options transaction context, so the Enabled state follows the
        // trigger mode being edited on this page for as long as lifetime lasts.
        optionsSettingsSmartContext.StoreOptionsTransactionContext
          .GetValueProperty(lifetime, ContinuousTestingSettings.TriggerModeExpression)
          .FlowIntoRd(lifetime, buildMode.Enabled,
            tm => tm == ContinuousTestingTriggerMode.Save);
      }

      AddSpacer();
      // Shadow copy options
      {
        AddSpacer();
        // False copies only assemblies and symbol files; true copies every file from the tests
        // start folder.
        AddRadioOption((ContinuousTestingSettings s) => s.ShadowCopyAllFiles,
          "When running tests, shadow-copy:",
          new RadioOptionPoint(false, "Assemblies and symbol files"),
          new RadioOptionPoint(true, "All files from tests start folder")
        );
      }

      // The Internal Options header and its switch are added only when the product configuration
      // reports internal mode.
      if (productConfigurations.IsInternalMode())
      {
        AddSpacer();
        AddHeader("Internal Options");
        AddBoolOption((ContinuousTestingSettings s) => s.UsePsiBasedChangesDetection,
          (RichText) "Use Psi-based changes detection");
      }
    }
  }
}
