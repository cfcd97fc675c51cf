/*
 * Builds the body of the dialog that edits an analysis include or exclude filter.
 * EditFilterDialogData holds four editable masks (process, module, class, method), each starting
 * at "*". GetFilterDialogContent binds each mask to a validated text box and lays them out in a
 * two-column grid. The heading reads "Analyze code in" or "Do not analyze code in" depending on
 * isIncludeFilter. The caller owns the data object and reads the edited values from its
 * properties.
 */
using DPA.Plugin.Implementation.Filter;
using DPA.Plugin.Presentation;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.DPA.Ide.Core.SolutionComponents;
using JetBrains.IDE.UI;
using JetBrains.IDE.UI.Extensions;
using JetBrains.IDE.UI.Extensions.Controls;
using JetBrains.IDE.UI.Extensions.Properties;
using JetBrains.IDE.UI.Extensions.Validation;
using JetBrains.IDE.UI.Options;
using JetBrains.Lifetimes;
using JetBrains.ReSharper.Feature.Services.UI.Automation;
using JetBrains.Rider.Model.Icons.BeIconModels;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.Util;

namespace JetBrains.DPA.Ide.Core.Options {
  /// <summary>
  /// The properties live for the lifetime given to the constructor, so they should outlive the
  /// dialog controls that bind to them.
  /// </summary>
  internal class EditFilterDialogData {
    public IProperty<string> ProcessName { get; } 
    public IProperty<string> ModuleName { get; }
    public IProperty<string> ClassName { get; }
    public IProperty<string> MethodName { get; }

    public EditFilterDialogData(Lifetime lifetime) {
      // "*" is the default for each mask, so a new filter starts with every field as a wildcard.
      ProcessName = new Property<string>(lifetime, $"FilterEditDialogData.ProcessName", "*");
      ModuleName = new Property<string>(lifetime, $"FilterEditDialogData.ModuleName", "*");
      ClassName = new Property<string>(lifetime, $"FilterEditDialogData.ClassName", "*");
      MethodName = new Property<string>(lifetime, $"FilterEditDialogData.MethodName", "*");
    }
  }

  internal static class EditFilterDialogs {
    /// <summary>
    /// Only the process box offers completion, and only when a completion component is supplied;
    /// otherwise it is a plain text box. Every box gets the same two validation rules from
    /// WithNotEmptyValue.
    /// </summary>
    public static BeControl GetFilterDialogContent(Lifetime lifetime, bool isIncludeFilter, EditFilterDialogData data, CompletionComponent completionComponent) {
      var processNameControl = (completionComponent != null
                                     ? data.ProcessName.GetBeTextBox(lifetime).WithSimpleCompletion(lifetime, completionComponent.LaunchedProcessesCompletion)
                                     : data.ProcessName.GetBeTextBox(lifetime))
                             .WithNotEmptyValue(lifetime, "Process name mask can't be empty");

      var moduleNameControl = data.ModuleName.GetBeTextBox(lifetime)
                                  .WithNotEmptyValue(lifetime, "Module name mask can't be empty");

      var classNameControl = data.ClassName.GetBeTextBox(lifetime)
                                 .WithNotEmptyValue(lifetime, "Class name mask can't be empty");

      var methodNameControl = data.MethodName.GetBeTextBox(lifetime)
                                  .WithNotEmptyValue(lifetime, "Method name mask can't be empty");

      var controls = BeControls.GetSpanGrid("auto,*");
      // The heading label gets a small bottom margin of 2 to separate it from the first field row.
      controls.AddColumnElementToNewRow((isIncludeFilter ? "Analyze code in" : "Do not analyze code in").GetBeLabel()
                                          .WithMargin(BeMargins.Create((BeMarginType.None, 0), (BeMarginType.None, 0), (BeMarginType.None, 0), (BeMarginType.Small, 2))));

      AddRow(lifetime, controls, processNameControl, "process:", "for example, ProcessName.exe");
      AddRow(lifetime, controls, moduleNameControl, "module:", "for example, AssemblyName.dll");
      AddRow(lifetime, controls, classNameControl, "class:", "for example, NameSpace.ClassName");
      AddRow(lifetime, controls, methodNameControl, "method:", "for example, MethodName");

      return controls;
    }

    /// <summary>
    /// Each field takes two grid rows. The first holds the text box with its label as a
    /// description. The second starts with a fill-sized spacer, and the example hint is then
    /// appended to that same row.
    /// </summary>
    private static void AddRow(Lifetime lifetime, BeSpanGrid grid, BeTextBox textBox, string label, string comment) {
      grid.AddColumnElementToNewRow(textBox.WithDescription(label, lifetime));
      grid.AddColumnElementToNewRow(new BeSpacer(), BeSizingType.Fill, 1);
      var commentControl = BeSimpleOptionsPage.CreateCommentText(comment)
                                      .WithCustomTextSize(BeFontSize.Par)
                                      .WithMargin(BeMargins.Create((BeMarginType.Basic, 3), (BeMarginType.None, 0), (BeMarginType.None, 0), (BeMarginType.Small, 2)));
      grid.AddColumnElementToLastRow(commentControl);
    }

    /// <summary>
    /// Two rules are attached: the mask must be non-empty, and it must not contain ';' or ','. Each
    /// failure shows its own message.
    /// </summary>
    private static BeTextBox WithNotEmptyValue(this BeTextBox textBox, Lifetime lifetime, string error) {
      return textBox
            .WithValidationRule(lifetime, v => !v.IsNullOrEmpty(), error)
            .WithValidationRule(lifetime, v => !v.Contains(';') && !v.Contains(','), "Mask can't contain ';' or ','");
    }
  }
}
