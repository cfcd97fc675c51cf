/*
 * Builds an options page bound to FilteringSettings. It has four editable string lists (included
 * coverage filters, excluded coverage filters, excluded attributes and excluded file masks) and a
 * switch for auto-properties. When a solution is passed, the page edits a settings context for
 * that solution and shows a notice about the solution layer. Adding or editing an item opens a
 * dialog through the dialog host. Coverage filters go through CoverageFilterData via
 * FilterOptionPageHelper, while attribute and file-mask items use a plain string property.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.BuildScript.Application;
using JetBrains.Application.Settings;
using JetBrains.Application.UI.Help;
using JetBrains.Application.UI.Options;
using JetBrains.Application.UI.Options.OptionsDialog;
using JetBrains.DataFlow;
using JetBrains.velriRo.Interactive.Core.FilterManagement.Model;
using JetBrains.velriRo.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.velriRo.Workspace.Contract.Filtering;
using JetBrains.IDE.UI;
using JetBrains.IDE.UI.Extensions;
using JetBrains.IDE.UI.Extensions.Icons;
using JetBrains.IDE.UI.Extensions.Properties;
using JetBrains.IDE.UI.Options;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Resources;
using JetBrains.ReSharper.Psi.Resources;
using JetBrains.Rider.Model;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.UI.Icons;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.velriRo.Ide.Core.FilterManagement.Options
{
  public class BaseVelriRoFilteringOptionsPage : BeSimpleOptionsPage
  {
    private readonly IDialogHost myDialogHost;

    /// <summary>
    /// The base page receives a smart context chosen by
    /// GetOptionsSettingsSmartContextForSolutionIfAvailable, which gets the solution too, so edits
    /// can target the solution's settings when one is given.
    /// </summary>
    public BaseVelriRoFilteringOptionsPage(
      Lifetime lifetime,
      OptionsPageContext optionsPageContext,
      OptionsSettingsSmartContext optionsSettingsSmartContext,
      IDialogHost dialogHost,
      IIconHost iconHost,
      IWindowBranding windowBranding,
      HelpSystem helpSystem,
      [CanBeNull] ISolution solution = null)
      : base(
        lifetime, optionsPageContext,
        GetOptionsSettingsSmartContextForSolutionIfAvailable(optionsSettingsSmartContext,
          optionsSettingsSmartContext.StoreOptionsTransactionContext.SettingsStore, lifetime, solution,
          optionsSettingsSmartContext.StoreUnchangedSnapshotContext))
    {
      myDialogHost = dialogHost;

      // The notice appears only when a solution is given; its last argument is true outside Rider.
      if (solution != null)
        AddSolutionLayerIsDefaultNotification(this, lifetime, iconHost, helpSystem, !optionsPageContext.IsRider);

      // Each list removal prompt adds an "s" to the noun when more than one item is selected, e.g.
      // two items give "coverage filters".
      var includeFilters = GetStringListWithCheckBoxes<FilteringSettings>(
        FilteringSettings.IncludeCoverageFiltersExpression,
        "Analyze code only in",
        "Add assembly/class/method name",
        "By default, velriRo analyzes all solution assemblies",
        iconHost, myDialogHost, windowBranding,
        (items, selectedItem) => AddOrEditIncludeCoverageFilterValue(items, selectedItem),
        items =>
          $"Are you sure you want to remove the coverage filter{(items.Count > 1 ? "s" : null)}?",
        PresentCoverageFilterValue);

      var excludeFilters = GetStringListWithCheckBoxes<FilteringSettings>(
        FilteringSettings.ExcludeCoverageFiltersExpression,
        "Do not analyze code in", "Add assembly/class/method name",
        string.Empty,
        iconHost, myDialogHost, windowBranding,
        (items, selectedItem) => AddOrEditExcludeCoverageFilterValue(items, selectedItem),
        items =>
          $"Are you sure you want to remove the coverage filter{(items.Count > 1 ? "s" : null)}?",
        PresentCoverageFilterValue);

      // No presenter is passed for attribute and file-mask lists; only coverage filter lists get
      // PresentCoverageFilterValue.
      var excludeAttributeFilters = GetStringListWithCheckBoxes<FilteringSettings>(
        FilteringSettings.ExcludeAttributeFiltersExpression,
        "Do not analyze code marked with attributes", "Add attribute class name",
        string.Empty,
        iconHost, myDialogHost, windowBranding,
        (items, selectedItem) => AddOrEditAttributeFilterValue(items, selectedItem),
        items =>
          $"Are you sure you want to remove the attribute filter{(items.Count > 1 ? "s" : null)}?",
        null);


      var excludeFileMaskFilters = GetStringListWithCheckBoxes<FilteringSettings>(
        FilteringSettings.FileMasksExpression,
        "Exclude file masks (?, *, ** wildcards are supported)", "Add file mask",
        string.Empty,
        iconHost, myDialogHost, windowBranding,
        (items, selectedItem) => AddOrEditFileMaskValue(items, selectedItem),
        items =>
          $"Are you sure you want to remove the file mask{(items.Count > 1 ? "s" : null)}?",
        null);

      AddHeader("Runtime coverage filters");
      using (Indent())
      {
        AddCommentText(
          "velriRo applies these filters during a coverage session. "
          + "Use these filters to exclude unnecessary assemblies/classes/methods from analysis and speed up the session.");
        AddControl(BeControls.GetGrid(GridOrientation.Vertical,
          includeFilters.WithMargin(BeMargins.Create(0, 8, 6)),
          excludeFilters.WithMargin(BeMargins.Create(6, 8, 0))));
        AddControl(BeControls.GetGrid(GridOrientation.Horizontal,
          excludeAttributeFilters.WithMargin(BeMargins.Create(0, 8, 0, 20))));
      }

      AddHeader("Coverage results filters");
      using (Indent())
      {
        AddCommentText(
          "velriRo applies these filters to coverage results. "
          + "Use these filters to exclude unnecessary (e.g., auto-generated) files from the results and reduce \"noise\" in the coverage tree.");
        AddControl(BeControls.GetGrid(GridOrientation.Horizontal,
          excludeFileMaskFilters.WithMargin(BeMargins.Create(0, 8))));
        AddBoolOption(FilteringSettings.HideAutoPropertiesExpression,
          "Exclude auto-properties from coverage results");
      }
    }

    /// <summary>
    /// Renders a coverage filter string as an icon plus colored text. Chunk 0 is shown as the
    /// assembly, chunk 2 as the class and chunk 3 as the method, and chunk 1 is never read.
    /// </summary>
    private static (IconId icon, RichTextModel text) PresentCoverageFilterValue(string value)
    {
      var chunks = value.Split(';');
      // Any string that does not split into exactly four parts, such as "abc", is shown verbatim
      // with no icon.
      if (chunks.Length != 4)
        return (null, new RichText(value).ToModelRichText());

      // Because chunk 1 is ignored, "*;x;*;*" still reads as "Everything".
      if (chunks[3] == "*" && chunks[2] == "*" && chunks[0] == "*")
        return (ProjectModelThemedIcons.Assembly.Id, new RichText("Everything").ToModelRichText());

      // Reached only when the assembly is not "*", so "MyLib;*;*;*" shows "Assembly MyLib".
      if (chunks[3] == "*" && chunks[2] == "*")
        return (ProjectModelThemedIcons.Assembly.Id,
          GetColoredRichTextModel(new (string, ColorId?)[]
          {
            ("Assembly ", ColorId.Label), (chunks[0], null)
          }));

      // A wildcard assembly adds nothing to the text, so a class or method filter without an
      // assembly shows no "from assembly" suffix.
      var assembly
        = chunks[0] == "*"
          ? EmptyArray<(string, ColorId?)>.Instance
          : new (string, ColorId?)[]
          {
            (" from assembly ", ColorId.Label), (chunks[0], null)
          };

      // With only the method as "*", "MyLib;*;Foo;*" gives "Class Foo from assembly MyLib" with
      // the class icon.
      if (chunks[3] == "*")
        return (PsiSymbolsThemedIcons.Class.Id,
          GetColoredRichTextModel(new (string, ColorId?)[]
            {
              ("Class ", ColorId.Label), (chunks[2], null)
            }
            .Concat(assembly)));

      var @class = chunks[2] == "*"
        ? EmptyArray<(string text, ColorId? color)>.Instance
        : new (string text, ColorId? color)[]
        {
          (" from class ", ColorId.Label), (chunks[2], null)
        };

      // The method is named here, so "MyLib;*;Foo;Bar" gives "Method Bar from class Foo from
      // assembly MyLib", and "*;*;*;Bar" gives just "Method Bar".
      return (PsiSymbolsThemedIcons.Method.Id,
        GetColoredRichTextModel(new (string, ColorId?)[]
          {
            ("Method ", ColorId.Label), (chunks[3], null)
          }
          .Concat(@class)
          .Concat(assembly)));
    }

    private void AddOrEditIncludeCoverageFilterValue(IList<CheckedItemPresenter> items,
      [CanBeNull] CheckedItemPresenter selectedItem)
    {
      AddOrEditCoverageFilterValue(items, selectedItem, true);
    }

    private void AddOrEditExcludeCoverageFilterValue(IList<CheckedItemPresenter> items,
      [CanBeNull] CheckedItemPresenter selectedItem)
    {
      AddOrEditCoverageFilterValue(items, selectedItem, false);
    }

    /// <summary>
    /// The include flag only changes the dialog content. Both kinds build the dialog data from the
    /// selected item's value, which is null when adding, and convert it back to a settings string
    /// on accept.
    /// </summary>
    private void AddOrEditCoverageFilterValue(IList<CheckedItemPresenter> items,
      [CanBeNull] CheckedItemPresenter selectedItem,
      bool isIncludeFilter)
    {
      // The title reads "Add coverage filter" with no selection and "Edit coverage filter"
      // otherwise.
      myDialogHost.Show(
        lt =>
          GetEditDialog(lt, FilterOptionPageHelper.CreateDialogData,
            (lifetime, data) =>
              EditFilterDialogs.GetCoverageFilterDialogContent(lifetime, isIncludeFilter, data),
            data =>
            {
              // ApplyNewValue receives the possibly null selected item, so one callback serves
              // both adding and editing.
              ApplyNewValue(items, selectedItem, FilterOptionPageHelper.GetStringFromFilterData(data));
            },
            $"{(selectedItem == null ? "Add" : "Edit")} coverage filter", selectedItem?.Value));
    }

    private void AddOrEditAttributeFilterValue(IList<CheckedItemPresenter> items,
      [CanBeNull] CheckedItemPresenter selectedItem)
    {
      AddOrEditSimpleStringValue(
        items, selectedItem, "attribute filter", "Do not analyze code marked with attribute:",
        "Attribute class name mask can't be empty");
    }

    private void AddOrEditFileMaskValue(IList<CheckedItemPresenter> items,
      [CanBeNull] CheckedItemPresenter selectedItem)
    {
      AddOrEditSimpleStringValue(
        items, selectedItem, "file mask", "Exclude file mask:",
        "Value can't be empty");
    }

    /// <summary>
    /// The attribute and file-mask dialogs share this method, which differs only in the title
    /// suffix, prompt and empty-value message. The dialog property starts as "*" when the value is
    /// null or empty, which is always the case when adding.
    /// </summary>
    private void AddOrEditSimpleStringValue(IList<CheckedItemPresenter> items,
      [CanBeNull] CheckedItemPresenter selectedItem,
      string dialogTitleSuffix, string valueDescription, string emptyValueError)
    {
      myDialogHost.Show(
        lt => GetEditDialog<IProperty<string>>(lt,
          (lifetime, value) => new Property<string>(lifetime, "StringDialog.Data", value.IsNullOrEmpty() ? "*" : value),
          (lifetime, data) =>
            EditFilterDialogs.GetSimpleStringDialogContent(lifetime, data, valueDescription, emptyValueError),
          data =>
          {
            ApplyNewValue(items, selectedItem, data.Value);
          },
          $"{(selectedItem == null ? "Add" : "Edit")} {dialogTitleSuffix}", selectedItem?.Value));
    }
  }

  /// <summary>
  /// Converts between coverage filter settings strings and the dialog's CoverageFilterData.
  /// </summary>
  public static class FilterOptionPageHelper
  {
    /// <summary>
    /// Values that fail to parse, including the null passed when adding, leave the data at its
    /// defaults.
    /// </summary>
    public static CoverageFilterData CreateDialogData(Lifetime lt, string value)
    {
      var data = new CoverageFilterData(lt);
      // Only the module, class and function masks are copied from the parsed filter into the
      // dialog.
      if (!CoverageFilterSettingsStringParser.TryParse(value, out CoverageFilter filter))
        return data;

      data.AssemblyName.Value = filter.ModuleMask;
      data.ClassName.Value = filter.ClassMask;
      data.MethodName.Value = filter.FunctionMask;

      return data;
    }

    /// <summary>
    /// The second constructor argument is always "*" and the last always true, so any other values
    /// in an edited filter are not carried back into its settings string.
    /// </summary>
    public static string GetStringFromFilterData(this CoverageFilterData data)
    {
      return CoverageFilterSettingsStringParser.ToSettingsString(new CoverageFilter(data.AssemblyName.Value, "*",
        data.ClassName.Value, data.MethodName.Value, true));
    }
  }
}
