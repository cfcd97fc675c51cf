/*
 * Builds the top-level "velriRo" Rider options page from controls bound to settings entries. The
 * constructor adds two general boolean options and, in internal mode only, a header, three more
 * boolean options and a grid of two text boxes for profiler log masks. Each text box goes through
 * the AddTextBox extension, which binds a string property to a settings entry through the page's
 * settings context, attaches an optional validator and places the control on the page or in a
 * grid. Both validators split the text on semicolons, try to parse each mask alone and report the
 * first one that fails.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using JetBrains.Application.Environment.Helpers;
using JetBrains.Application.Environment.RunsProducts;
using JetBrains.Application.Settings;
using JetBrains.Application.UI.Options;
using JetBrains.Application.UI.Options.OptionsDialog;
using JetBrains.velriRo.Interactive.Core.Settings.Model.Interface;
using JetBrains.velriRo.RiderPlugin.Backend.ProfilerLauncher;
using JetBrains.velriRo.RiderPlugin.Backend.UnitTesting;
using JetBrains.velriRo.RiderPlugin.Backend.Workspaces;
using JetBrains.velriRo.Shared.Resources;
using JetBrains.IDE.UI.Extensions;
using JetBrains.IDE.UI.Extensions.Validation;
using JetBrains.IDE.UI.Options;
using JetBrains.Lifetimes;
using JetBrains.ReSharper.Host.Platform.Icons;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.velriRo.RiderPlugin.Backend.Options
{
  [OptionsPage(PageId, "velriRo", typeof(VelriRoProductThemedIcons.VelriRo))]
  public class RiderVelriRoOptionsPage : BeSimpleOptionsPage
  {
    public new const string PageId = "RiderVelriRoPageId";

    /// <summary>
    /// Shared by both validators, so Core and PdbServer masks use the same semicolon syntax.
    /// </summary>
    private static readonly char[] ourLogMaskSeparator = {';'};

    public RiderVelriRoOptionsPage(Lifetime lifetime, ProductConfigurations productConfigurations,
      OptionsPageContext optionsPageContext,
      OptionsSettingsSmartContext optionsSettingsSmartContext, IconHost iconHost)
      : base(lifetime, optionsPageContext, optionsSettingsSmartContext, false)
    {
      AddControl(BeControls.GetSpacer());

      AddBoolOption((GeneralSettingsKey key) => key.UsePreloadedCoverageTaskRunners,
        "Use preloaded Unit Test runners");
      AddBoolOption((GeneralSettingsKey key) => key.UseNGenImages, "Use NGen images if supported");

      // The header, the three internal boolean options and the log mask boxes exist only when the
      // product runs in internal mode.
      if (productConfigurations.IsInternalMode())
      {
        AddHeader("Internal Options");
        AddBoolOption((RiderUnitTestingSettings key) => key.KeepIntermediateCoverageResults,
          "Keep intermediate coverage results");
        AddBoolOption((RiderWorkspaceHostProcessSettings key) => key.EnableLogging,
          "Enable external storage logs");
        AddBoolOption((GeneralSettingsKey key) => key.EnableWorkspaceHostDebugInternal,
          "Enable external storage debug");

        AddText("Semicolon-separated profiler log masks:");
        using (Indent())
        {
          // Both text boxes are added to this one grid, each on a new row, and the grid reaches
          // the page only after both rows are filled.
          var grid = BeControls.GetSpanGrid("auto,*");
          this.AddTextBox(lifetime, "Core:", (RiderCoverageProfilerSettings key) => key.CoreLogMasks, grid,
            ValidateCoreLogMasks, iconHost);
          this.AddTextBox(lifetime, "PdbServer:", (RiderCoverageProfilerSettings key) => key.PdbServerLogMasks,
            grid, ValidatePdbServerLogMasks, iconHost);
          AddControl(grid);
        }
      }
    }

    /// <summary>
    /// Returns null when the text is acceptable and an error message otherwise, so null, empty or
    /// whitespace-only text always passes. For example "a;;b" becomes "a" and "b" because empty
    /// entries are dropped, and if "b" fails to parse the message reads "Incorrect log mask: b".
    /// </summary>
    private static string ValidateCoreLogMasks(string arg)
    {
      if (arg.IsNullOrWhitespace()) return null;
      var masks = arg.Split(ourLogMaskSeparator,
        StringSplitOptions.RemoveEmptyEntries);
      foreach (var mask in masks)
        try
        {
          // Each mask is parsed in a one-element array so that a failure can be tied to that exact
          // mask; any exception the parser throws counts as invalid.
          CoreLogMaskParser.Parse(new[] { mask });
        }
        catch (Exception)
        {
          return "Incorrect log mask: " + mask;
        }

      return null;
    }

    /// <summary>
    /// Same rules as ValidateCoreLogMasks, but each mask is checked with PdbServerLogMaskParser.
    /// </summary>
    private static string ValidatePdbServerLogMasks(string arg)
    {
      if (arg.IsNullOrWhitespace()) return null;
      var masks = arg.Split(ourLogMaskSeparator,
        StringSplitOptions.RemoveEmptyEntries);
      foreach (var mask in masks)
        try
        {
          PdbServerLogMaskParser.Parse(new[] { mask });
        }
        catch (Exception)
        {
          return "Incorrect log mask: " + mask;
        }

      return null;
    }
  }

  internal static class BeSimpleOptionsPageExtensions
  {
    public static void AddTextBox<TKeyClass>(this BeSimpleOptionsPage optionsPage, Lifetime lifetime,
      string description, Expression<Func<TKeyClass, string>> lambdaExpression,
      BeSpanGrid toGrid = null, Func<string, string> validate = null, IconHost iconHost = null)
    {
      // The property lives only as long as the given lifetime, and the binding on the next line
      // ties it to the settings entry chosen by the lambda.
      var property = new JetBrains.DataFlow.Property<string>(lifetime, "BeSimpleOptionsPageExtentions.TextBoxProperty");
      optionsPage.OptionsSettingsSmartContext.SetBinding(lifetime, lambdaExpression, property);

      var beControl = property.GetBeTextBox(lifetime);

      if (validate != null)
        beControl = beControl.WithValidationRule(lifetime, validate);

      var control = beControl.WithDescription(description, lifetime);

      // Without a grid the control is added straight to the page; with one it becomes a new row,
      // and the caller must add the grid itself.
      if (toGrid == null) optionsPage.AddControl(control);
      else
        toGrid.AddColumnElementToNewRow(control);

      // The description is also registered as a keyword of the page.
      optionsPage.AddKeyword(description);
    }
  }

  /// <summary>
  /// A settings key class with no entries of its own.
  /// </summary>
  [SettingsKey(typeof(Missing), "velriRo plugin settings")]
  internal class RiderVelriRoSettings
  {
  }
}
