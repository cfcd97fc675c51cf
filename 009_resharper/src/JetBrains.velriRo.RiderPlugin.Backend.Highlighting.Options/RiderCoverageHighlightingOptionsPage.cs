/*
 * Builds a settings page nested under the page with id "RiderVelriRoPageId". Each control is bound
 * to a HighlightingSettings property through a lambda path, and the base page uses that path to
 * read and write the stored value. Controls appear in the order they are added: the enable switch,
 * a spacer, the three-way mode choice, the test-result colouring switch with an indented note, and
 * the shaped-marker switch.
 */
namespace JetBrains.velriRo.RiderPlugin.Backend.Highlighting.Options
{
  using Application.UI.Options;
  using Application.UI.Options.OptionsDialog;
  using Application.UI.Options.OptionsDialog.SimpleOptions.ViewModel;
  using IDE.UI.Options;
  using Lifetimes;
  using Ide.Core.Highlighting.Model.Interface;

  [OptionsPage(PageId, "Highlighting", typeof(Shared.Resources.VelriRoProductThemedIcons.VelriRo), ParentId = "RiderVelriRoPageId")]
  public class RiderCoverageHighlightingOptionsPage : BeSimpleOptionsPage
  {
    private const string PageId = "RiderVelriRoHighlightingPageId";

    public RiderCoverageHighlightingOptionsPage(Lifetime lifetime, OptionsPageContext optionsPageContext, OptionsSettingsSmartContext optionsSettingsSmartContext)
      : base(lifetime, optionsPageContext, optionsSettingsSmartContext)
    {
      AddBoolOption((HighlightingSettings s) => s.HighlightingEnabled, "Enable highlighting");
      AddSpacer();
      // Each radio point ties one HighlightingMode value to its label. The same setting is also
      // rewritten by the gutter and background pencil filters, so the page and those toggles stay
      // in step.
      AddRadioOption((HighlightingSettings s) => s.HighlightingMode, "Highlight code coverage using:", new[]
      {
        new RadioOptionPoint(HighlightingMode.Markers, "Markers in the left gutter"), new RadioOptionPoint(HighlightingMode.Background, "Line background"),
        new RadioOptionPoint(HighlightingMode.Both, "Both markers and line background")
      });
      AddBoolOption((HighlightingSettings s) => s.ConsiderUnitTestResultsInHighlightingColors, "Use highlighting to show unit test results");
      // Indent() returns a disposable scope, and the using block limits the indentation to the
      // explanatory note under the test-results option.
      using (Indent())
      {
        AddCommentText("If disabled, highlighting shows only code coverage");
      }
      AddBoolOption((HighlightingSettings s) => s.UseShapedMarkers, "Use shaped markers (colorblind mode)");
    }
  }
}
