/*
 * Builds the Dynamic Program Analysis options tree: a parent page, a General page with the
 * debugging switch, and a Filtering page with include and exclude filter lists. Each filter is
 * kept in DpaSettings as a string that the Filtering page renders as an icon plus colored text and
 * edits through a dialog. The dialog parses the stored string into editable fields and, on apply,
 * serializes the fields back through IssueFilterSettingsStringParser before writing them into the
 * list. The Filtering page can bind to solution-level settings, while the parent page stays
 * application-wide.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DPA.Plugin;
using DPA.Plugin.Implementation;
using DPA.Plugin.resources.DpaCore.ThemedIcons;
using DPA.Plugin.Settings;
using JetBrains.Application.BuildScript.Application;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.UI.Help;
using JetBrains.Application.UI.Icons.CommonThemedIcons;
using JetBrains.Application.UI.Options;
using JetBrains.Application.UI.Options.OptionsDialog;
using JetBrains.DPA.Ide.Core.SolutionComponents;
using JetBrains.IDE.UI;
using JetBrains.IDE.UI.Extensions;
using JetBrains.IDE.UI.Extensions.Properties;
using JetBrains.IDE.UI.Options;
using JetBrains.IDE.UI.Options.MvvmLink;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Resources;
using JetBrains.ReSharper.Psi.Resources;
using JetBrains.ReSharper.Resources.Shell;
using JetBrains.Rider.Model;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.TextControl;
using JetBrains.UI.Icons;
using JetBrains.UI.RichText;
using JetBrains.Util;
using AutoCompleteSource = JetBrains.Rider.Model.AutoCompleteSource;

namespace JetBrains.DPA.Ide.Core.Options
{
  /// <summary>
  /// Placed under DpaOptionsPage through ParentId; Sequence 1.0 puts it after the General page,
  /// whose Sequence is 0.0.
  /// </summary>
  [OptionsPage(PageId, "Filtering", typeof(CommonThemedIcons.Filter),
    ParentId = DpaOptionsPage.PageId, HelpKeyword = "Filtering", Sequence = 1.0)]
  public class IdeDpaFilteringOptionsPage : BeSimpleOptionsPage
  {
    public const string PageId = "IdeDpaFilteringPageId";

    /// <summary>
    /// Used to open the add and edit filter dialogs.
    /// </summary>
    readonly IDialogHost myDialogHost;
    /// <summary>
    /// Optional and may be null; it is only handed to the filter dialog content.
    /// </summary>
    readonly CompletionComponent myCompletionComponent;

    /// <summary>
    /// The base receives a settings context from
    /// GetOptionsSettingsSmartContextForSolutionIfAvailable, so when a solution is supplied the
    /// page can read and write solution-layer settings rather than only the context passed in.
    /// </summary>
    public IdeDpaFilteringOptionsPage(Lifetime lifetime, OptionsPageContext optionsPageContext, OptionsSettingsSmartContext optionsSettingsSmartContext, IDialogHost dialogHost, IIconHost iconHost,
      IWindowBranding windowBranding, HelpSystem helpSystem, CompletionComponent completionComponent = null, ISolution solution = null) 
      : base(lifetime, optionsPageContext, GetOptionsSettingsSmartContextForSolutionIfAvailable(optionsSettingsSmartContext, optionsSettingsSmartContext.StoreOptionsTransactionContext.SettingsStore, lifetime, solution, optionsSettingsSmartContext.StoreUnchangedSnapshotContext))
    {
      // The notification about the solution layer being the default is shown only when a solution
      // is open.
      if (solution != null)
        AddSolutionLayerIsDefaultNotification(this, lifetime, iconHost, helpSystem, !optionsPageContext.IsRider);

      myDialogHost = dialogHost;
      myCompletionComponent = completionComponent;
      
      // Both lists store plain strings under their DpaSettings keys; the addOrEdit callback opens
      // the dialog and convert turns each stored string into its displayed icon and text.
      var filtersList =
      GetStringListWithCheckBoxes<DpaSettings>(
        key: DpaSettings.IncludeFiltersExpr, 
        frameCaption: "Analyze code only in",
        addItemButtonCaption: "Add process/module/class/method name",
        emptyListComment: "By default, the entire solution is analyzed",
        iconHost: iconHost,
        dialogHost: dialogHost,
        windowBranding: windowBranding,
        addOrEdit: AddOrEditIncludeFilterValue,
        convert: PresentFilterValue);
      
      var excludeFiltersList =
      GetStringListWithCheckBoxes<DpaSettings>(
        key: DpaSettings.ExcludeFiltersExpr, 
        frameCaption: "Do not analyze code in",
        addItemButtonCaption: "Add process/module/class/method name",
        emptyListComment: " ",
        iconHost: iconHost,
        dialogHost: dialogHost,
        windowBranding: windowBranding,
        addOrEdit: AddOrEditExcludeFilterValue,
        convert: PresentFilterValue);

      AddHeader("Filters");

      using (Indent())
      {
        
        AddCommentText("Use the filters to exclude unnecessary processes/modules/classes/methods from analysis. Typically, a module name is a name of the corresponding assembly with an extension (.dll or .exe).");

        
        // Two star-sized columns share the width equally, and the inner 6-pixel margins leave a
        // 12-pixel gap between the lists.
        AddControl(BeControls.GetGrid(GridOrientation.Horizontal, 
          (filtersList.WithMargin(BeMargins.Create(0, 8, 6, 0)), BeSizingType.Star), 
          (excludeFiltersList.WithMargin(BeMargins.Create(6, 8, 0, 0)), BeSizingType.Star)));
      }
    }
    
    /// <summary>
    /// Reads the value as four ';'-separated fields in the order process, module, class, method,
    /// where "*" means any, and describes the most specific non-wildcard field first. For example
    /// "MyApp.exe;*;*;Run" gives the method icon and "Method Run of process MyApp.exe", and
    /// "*;Lib.dll;*;*" gives "Module Lib.dll". A value without exactly four fields is shown as its
    /// raw text with no icon.
    /// </summary>
    static (IconId Icon, RichTextModel Value) PresentFilterValue(string value)
    {
      var parts = value.Split(';');
      if (parts.Length != 4)
        return (null, new RichText(value).ToModelRichText());

      // All four wildcards mean no restriction at all.
      if (parts[3] == "*" && parts[2] == "*" && parts[1] == "*" && parts[0] == "*")
        return (ProjectModelThemedIcons.Assembly.Id, new RichText("Everything").ToModelRichText());

      // Only the process field is set, so the filter names a whole process.
      if (parts[3] == "*" && parts[2] == "*" && parts[1] == "*")
        return (DpaCoreThemedIcons.Process.Id,
          GetColoredRichTextModel(("Process ", ColorId.Jetbrains), (parts[0], null)));
      
      // Trailing fragments are built only for non-wildcard fields, so wildcard levels are left out
      // of the text.
      var process = parts[0] != "*"
        ? new (string, ColorId?)[] {(" of process ", ColorId.Jetbrains), (parts[0], null)}
        : EmptyArray<(string, ColorId?)>.Instance;

      if (parts[3] == "*" && parts[2] == "*")
        return (ProjectModelThemedIcons.Assembly.Id, GetColoredRichTextModel(new (string, ColorId?)[]
        {
          ("Module ", ColorId.Jetbrains), (parts[1], null),
        }.Concat(process)));
      
      var module = parts[1] != "*"
        ? new (string, ColorId?)[] {(" from module ", ColorId.Jetbrains), (parts[1], null)}
        : EmptyArray<(string, ColorId?)>.Instance;

      // A class filter lists its module and then its process, from most to least specific.
      if (parts[3] == "*")
        return (PsiSymbolsThemedIcons.Class.Id, GetColoredRichTextModel(new (string, ColorId?)[]
        {
          ("Class ", ColorId.Jetbrains), (parts[2], null),
        }.Concat(module).Concat(process)));
      
      var klass = parts[2] != "*"
        ? new (string, ColorId?)[] {(" from class ", ColorId.Jetbrains), (parts[2], null)}
        : EmptyArray<(string, ColorId?)>.Instance;

      return (PsiSymbolsThemedIcons.Method.Id, GetColoredRichTextModel(new (string, ColorId?)[]
      {
        ("Method ", ColorId.Jetbrains), (parts[3], null),
      }.Concat(klass).Concat(module).Concat(process)));
    }

    void AddOrEditIncludeFilterValue(IList<CheckedItemPresenter> items, CheckedItemPresenter selectedItem) =>
      AddOrEditFilterValue(items, selectedItem, true);
    
    void AddOrEditExcludeFilterValue(IList<CheckedItemPresenter> items, CheckedItemPresenter selectedItem) =>
      AddOrEditFilterValue(items, selectedItem, false);

    /// <summary>
    /// Shared by both lists; isIncludeFilter only changes the dialog content built by
    /// EditFilterDialogs. A null selectedItem means a new entry, which sets the "Add filter" title
    /// and passes a null starting value.
    /// </summary>
    void AddOrEditFilterValue(IList<CheckedItemPresenter> items, CheckedItemPresenter selectedItem, bool isIncludeFilter)
    {
      myDialogHost.Show(lifetime => 
        GetEditDialog(
            lifetime,
            (lt, value) =>
            {
              var result = new EditFilterDialogData(lt);
              // When the current value cannot be parsed, the dialog opens with its fields left
              // empty rather than failing.
              if (!IssueFilterSettingsStringParser.TryParse(value, out var issueFilter))
                return result;
              
              result.ProcessName.Value = issueFilter.ProcessName;
              result.ModuleName.Value = issueFilter.ModuleName;
              // The class field edits the namespace and type together, as one NamespaceAndType
              // value.
              result.ClassName.Value = issueFilter.NamespaceAndType;
              result.MethodName.Value = issueFilter.MethodName;
              return result;
            },
            (lt, data) => EditFilterDialogs.GetFilterDialogContent(lt, isIncludeFilter, data, myCompletionComponent),
            (EditFilterDialogData data) =>
            {
              // Fields are written back exactly as entered in the dialog; turning them into the
              // stored string is left to ToSettingsString.
              var issueFilter = new IssueFilter(
                processName: data.ProcessName.Value,
                moduleName: data.ModuleName.Value,
                namespaceAndType: data.ClassName.Value,
                methodName: data.MethodName.Value);

              var newValue = IssueFilterSettingsStringParser.ToSettingsString(issueFilter);
              // Writes the serialized value into the list, replacing selectedItem when editing or
              // adding an entry when it is null.
              ApplyNewValue(items, selectedItem, newValue);
            },
            (selectedItem is null ? "Add" : "Edit") + " filter",
            selectedItem?.Value));
    }
  }
  
  /// <summary>
  /// Root page with no controls of its own; the General and Filtering pages hang under it through
  /// ParentId.
  /// </summary>
  [OptionsPage(PageId, "Dynamic Program Analysis", null)]
  public class DpaOptionsPage : BeSimpleOptionsPage
  {
    public const string PageId = "DpaOptionsPageId";
    
    //Important: we do not use  GetOptionsSettingsSmartContextForSolutionIfAvailable, so the parent dialog is application wide
    public DpaOptionsPage(Lifetime lifetime, OptionsPageContext optionsPageContext, OptionsSettingsSmartContext optionsSettingsSmartContext, bool wrapInScrollablePanel = false) 
      : base(lifetime, optionsPageContext, optionsSettingsSmartContext, wrapInScrollablePanel)
    {
    }
  }

  /// <summary>
  /// Sequence 0.0 makes this the first child of the Dynamic Program Analysis page.
  /// </summary>
  [OptionsPage(PageId, "General", typeof(DpaCoreThemedIcons.DpaLogo), 
    ParentId = DpaOptionsPage.PageId, Sequence = 0.0, HelpKeyword = "Settings_Dpa")]
  public class IdeDpaOptionsPage : BeSimpleOptionsPage
  {
    public const string PageId = "RiderDpaPageId";

    public IdeDpaOptionsPage(Lifetime lifetime, OptionsPageContext optionsPageContext,
      OptionsSettingsSmartContext optionsSettingsSmartContext, HelpSystem helpSystem, bool wrapInScrollablePanel = false) 
      : base(lifetime, optionsPageContext, optionsSettingsSmartContext, wrapInScrollablePanel)
    {
      // The indented comment and help link below explain why this switch exists, since debugging
      // can inflate allocation results.
      AddBoolOption<DpaSettings>(DpaSettings.IsEnabledInDebugExpr, "Enable Dynamic Program Analysis during debugging");
      using (Indent())
      {
        AddCommentText("During debugging, system assemblies used by your application allocate more memory than during regular run. This may lead to false-positive results.");
        AddLinkButton("", "Learn more", () => helpSystem.ShowHelp("Dynamic_Program_Analysis#debugging"));
      }
    }
  }
  
  /// <summary>
  /// Declares the zones that the components in this namespace depend on: DPA, project model, PSI
  /// features, the Rider model and text controls.
  /// </summary>
  [ZoneMarker]
  public class ZoneMarker : IRequire<IDpaZone>, IRequire<IProjectModelZone>, IRequire<PsiFeaturesImplZone>, IRequire<IRiderModelZone>,
    IRequire<ITextControlsZone>
  {
  }
}
