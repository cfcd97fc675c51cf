// Stand-in for the backend's simple options page (JetBrains.IDE.UI.Options.BeSimpleOptionsPage): Be controls added one
// under another (indented as asked), each bound two ways to an entry of the dialog's settings transaction; a list of
// checked strings edits an indexed entry (string to bool).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using JetBrains.Application.BuildScript.Application;
using JetBrains.Application.Settings;
using JetBrains.Application.UI.Controls.FileSystem;
using JetBrains.Application.UI.Help;
using JetBrains.Application.UI.Options;
using JetBrains.Application.UI.Options.OptionsDialog;
using JetBrains.Application.UI.Options.OptionsDialog.SimpleOptions.ViewModel;
using JetBrains.Collections.Viewable;
using JetBrains.DataFlow;
using JetBrains.IDE.UI.Extensions;
using JetBrains.IDE.UI.Extensions.PathActions;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.DataContext;
using JetBrains.Rd.Base;
using JetBrains.Rd.Util;
using JetBrains.Rider.Model;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.UI.Icons;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.IDE.UI.Options
{
  public class BeSimpleOptionsPage : IPrintable
  {
    private readonly List<(int indent, BeControl control)> myControls = new List<(int, BeControl)>();
    private readonly List<string> myKeywords = new List<string>();
    private int myIndent;

    /// <summary>
    /// In this stub the wrapInScrollablePanel flag is ignored, whereas the IDE's page puts its
    /// controls in a scrollable panel when it is true.
    /// </summary>
    public BeSimpleOptionsPage(Lifetime lifetime, OptionsPageContext optionsPageContext, OptionsSettingsSmartContext optionsSettingsSmartContext,
      bool wrapInScrollablePanel = false)
    {
      Lifetime = lifetime;
      OptionsSettingsSmartContext = optionsSettingsSmartContext;
    }

    protected Lifetime Lifetime { get; }
    public OptionsSettingsSmartContext OptionsSettingsSmartContext { get; }

    /// <summary>Whether the dialog may apply the page's changes.</summary>
    public virtual bool OnOk() => true;

    public void AddControl(BeControl control, bool fill = false) => myControls.Add((myIndent, control));

    /// <summary>The controls the frontend shows, one under another.</summary>
    public IEnumerable<BeControl> Controls => myControls.Select(item => item.control);

    /// <summary>A word the settings dialog's search finds the page by.</summary>
    public void AddKeyword(string keyword) => myKeywords.Add(keyword);

    public IndentCookie Indent()
    {
      myIndent++;
      return new IndentCookie(this);
    }

    public void AddHeader(string text) => AddControl(new BeRichText(new RichStringModel(text, fontStyle: FontStyle.Bold).ToModelRichText()));
    public void AddText(string text) => AddControl(text.GetBeLabel());
    public void AddCommentText(string text) => AddControl(CreateCommentText(text));
    public void AddSpacer() => AddControl(new BeSpacer());
    public void AddLinkButton(string id, string text, Action action) => AddControl(new BeLinkButton(text, action));

    public BeCheckbox AddBoolOption<TKeyClass>(Expression<Func<TKeyClass, bool>> lambdaExpression, RichText text, string toolTipText = null)
    {
      var property = new Property<bool>(Lifetime, text.Text);
      OptionsSettingsSmartContext.SetBinding(Lifetime, lambdaExpression, property);
      return AddBoolOption(property, text, toolTipText);
    }

    public BeCheckbox AddBoolOption(IProperty<bool> property, RichText text, string toolTipText = null)
    {
      var checkbox = property.GetBeCheckBox(Lifetime, text.Text);
      AddControl(checkbox);
      AddKeyword(text.Text);
      return checkbox;
    }

    public BeRadioGroup AddRadioOption<TKeyClass, TEntryValue>(Expression<Func<TKeyClass, TEntryValue>> lambdaExpression, RichText caption,
      params RadioOptionPoint[] points)
    {
      var property = new Property<TEntryValue>(Lifetime, caption.Text);
      OptionsSettingsSmartContext.SetBinding(Lifetime, lambdaExpression, property);
      var radio = new BeRadioGroup(caption.Text, points.Select(point => point.Text));
      property.Bind(Lifetime, radio.Selected, value => Array.FindIndex(points, point => Equals(point.Value, value)),
        index => index < 0 ? property.Value : (TEntryValue) points[index].Value);
      AddControl(radio);
      AddKeyword(caption.Text);
      return radio;
    }

    /// <summary>A folder's path in a text box, checked by the rules whose state is an error and by the validation given
    /// (a relative path is taken from the base folder).</summary>
    public void AddFolderChooserOption(IProperty<string> property, FileSystemPath initialFolder, FileSystemPath basePath, IconHostBase iconHost,
      ICommonFileDialogs commonFileDialogs, IEnumerable<string> historyValues, string description,
      (BeSimplePathValidationRules rule, ValidationStates state)[] rules, Func<FileSystemPath, (string, ValidationStates)> validate)
    {
      var textBox = property.GetBeTextBox(Lifetime);
      foreach (var (rule, state) in rules.Where(rule => rule.state == ValidationStates.Error))
        textBox.AddRule(text => PathValidation.Check(rule, text, basePath));
      textBox.AddRule(text => validate(PathValidation.Resolve(text, basePath)) is var (message, state) && state == ValidationStates.Error ? message : null);
      AddControl(textBox.WithDescription(description, Lifetime));
      AddKeyword(description);
    }

    /// <summary>A list of the indexed entry's strings, each checked or not, with buttons to add, edit and remove them.</summary>
    public BeControl GetStringListWithCheckBoxes<TKeyClass>(Expression<Func<TKeyClass, IIndexedEntry<string, bool>>> key, string frameCaption,
      string addItemButtonCaption, string emptyListComment, IIconHost iconHost, IDialogHost dialogHost, IWindowBranding windowBranding,
      Action<IList<CheckedItemPresenter>, CheckedItemPresenter> addOrEdit, Func<IList<CheckedItemPresenter>, string> removeConfirmation = null,
      Func<string, (IconId, RichTextModel)> convert = null)
    {
      var store = OptionsSettingsSmartContext.StoreOptionsTransactionContext;
      var items = new CheckedItems(Lifetime, (value, isChecked) =>
      {
        if (isChecked == null) store.RemoveIndexedValue(key, value);
        else store.SetIndexedValue(key, value, isChecked.Value);
      });
      foreach (var pair in store.EnumIndexedValues(store.Schema.GetIndexedEntry(key)))
        items.Add(new CheckedItemPresenter((string) pair.Key, (bool) pair.Value));
      AddKeyword(frameCaption);
      return new CheckedStringList(frameCaption, emptyListComment, items, addItemButtonCaption, addOrEdit, value => convert?.Invoke(value).Item2?.ToString() ?? value);
    }

    /// <summary>A dialog editing a value: its data made from the value, its content showing the data; OK applies the data.</summary>
    protected static BeDialog GetEditDialog<TData>(Lifetime lifetime, Func<Lifetime, string, TData> createData, Func<Lifetime, TData, BeControl> createContent,
      Action<TData> apply, string title, string value)
    {
      var data = createData(lifetime, value);
      return new BeDialog(title, createContent(lifetime, data), () => apply(data));
    }

    /// <summary>Adds the value (checked) to the list, or puts it in place of the selected item.</summary>
    protected void ApplyNewValue(IList<CheckedItemPresenter> items, CheckedItemPresenter selectedItem, string newValue)
    {
      if (selectedItem == null) items.Add(new CheckedItemPresenter(newValue, true));
      else items[items.IndexOf(selectedItem)] = new CheckedItemPresenter(newValue, selectedItem.IsChecked.Value);
    }

    /// <summary>The context bound to the solution's layer when a solution is open, else the dialog's own.</summary>
    protected static OptionsSettingsSmartContext GetOptionsSettingsSmartContextForSolutionIfAvailable(OptionsSettingsSmartContext context,
      ISettingsStore store, Lifetime lifetime, ISolution solution, IContextBoundSettingsStore unchangedSnapshot) =>
      solution == null ? context : new OptionsSettingsSmartContext(lifetime, store, ContextRange.Smart(solution.ToDataContext()), unchangedSnapshot);

    protected static void AddSolutionLayerIsDefaultNotification(BeSimpleOptionsPage page, Lifetime lifetime, IIconHost iconHost, HelpSystem helpSystem,
      bool addHelpLink)
    {
      page.AddCommentText("The settings on this page are saved for the current solution");
      if (addHelpLink) page.AddLinkButton("SolutionLayer", "Learn more", () => helpSystem.ShowHelp("Sharing_Configuration_Options"));
    }

    public static BeRichText CreateCommentText(string text) => new BeRichText(new RichStringModel(text, ColorId.Label).ToModelRichText());

    protected static RichTextModel GetColoredRichTextModel(params (string text, ColorId? color)[] parts) =>
      GetColoredRichTextModel((IEnumerable<(string, ColorId?)>) parts);

    protected static RichTextModel GetColoredRichTextModel(IEnumerable<(string text, ColorId? color)> parts) =>
      new RichTextModel(parts.Select(part => new RichStringModel(part.text, part.color.HasValue ? new ThemeColorId(part.color.Value) : null)));

    protected static BeGrid GetGrid(GridOrientation orientation, params (BeControl control, BeSizingType sizing)[] controls) =>
      BeControls.GetGrid(orientation, controls);

    protected static BeSpanGrid GetSpanGrid(string columns) => BeControls.GetSpanGrid(columns);

    public void Print(PrettyPrinter printer)
    {
      foreach (var (indent, control) in myControls)
      {
        var cookies = Enumerable.Range(0, indent).Select(_ => printer.IndentCookie()).ToList();
        control.Print(printer);
        foreach (var cookie in cookies) cookie.Dispose();
      }
    }

    public sealed class IndentCookie : IDisposable
    {
      private readonly BeSimpleOptionsPage myPage;

      internal IndentCookie(BeSimpleOptionsPage page) { myPage = page; }

      public void Dispose() => myPage.myIndent--;
    }
  }

  internal static class PathValidation
  {
    public static FileSystemPath Resolve(string text, FileSystemPath basePath) =>
      Path.IsPathRooted(text) || basePath == null ? FileSystemPath.Parse(text) : basePath.Combine(text);

    public static string Check(BeSimplePathValidationRules rule, string text, FileSystemPath basePath)
    {
      switch (rule)
      {
        case BeSimplePathValidationRules.IsRelativeTo:
          return Path.IsPathRooted(text) || basePath != null ? null : "The path must be absolute";
        case BeSimplePathValidationRules.Exists:
          return Resolve(text, basePath).ExistsDirectory ? null : "The folder does not exist";
        default:
          var path = Resolve(text, basePath).FullPath.TrimEnd('/', '\\');
          var system = new[] { System.Environment.SpecialFolder.Windows, System.Environment.SpecialFolder.System }
            .Select(System.Environment.GetFolderPath).Where(folder => folder.Length > 0);
          return path.Length == 0 || Path.GetPathRoot(path)?.TrimEnd('/', '\\') == path || system.Any(folder => path.StartsWith(folder))
            ? "A system folder can't be used" : null;
      }
    }
  }

  public sealed class CheckedItemPresenter
  {
    public CheckedItemPresenter(string value, bool isChecked)
    {
      Value = value;
      IsChecked = new ViewableProperty<bool>(isChecked);
    }

    public string Value { get; }
    public IViewableProperty<bool> IsChecked { get; }
  }

  /// <summary>Items written to the settings as they are added, replaced, removed, checked or unchecked.</summary>
  internal sealed class CheckedItems : Collection<CheckedItemPresenter>
  {
    private readonly Lifetime myLifetime;
    private readonly Action<string, bool?> myWrite;

    public CheckedItems(Lifetime lifetime, Action<string, bool?> write)
    {
      myLifetime = lifetime;
      myWrite = write;
    }

    protected override void InsertItem(int index, CheckedItemPresenter item)
    {
      base.InsertItem(index, item);
      Watch(item);
    }

    protected override void SetItem(int index, CheckedItemPresenter item)
    {
      var old = this[index];
      base.SetItem(index, item);
      if (old.Value != item.Value) myWrite(old.Value, null);
      Watch(item);
    }

    protected override void RemoveItem(int index)
    {
      var old = this[index];
      base.RemoveItem(index);
      myWrite(old.Value, null);
    }

    private void Watch(CheckedItemPresenter item) => item.IsChecked.Advise(myLifetime, isChecked =>
    {
      if (Contains(item)) myWrite(item.Value, isChecked);
    });
  }

  /// <summary>The control of a checked string list: the frontend's buttons add, edit (the selected item) and remove.</summary>
  public sealed class CheckedStringList : BeControl
  {
    private readonly string myCaption;
    private readonly string myEmptyListComment;
    private readonly Func<string, string> myPresent;

    internal CheckedStringList(string caption, string emptyListComment, IList<CheckedItemPresenter> items, string addCaption,
      Action<IList<CheckedItemPresenter>, CheckedItemPresenter> addOrEdit, Func<string, string> present)
    {
      myCaption = caption;
      myEmptyListComment = emptyListComment;
      myPresent = present;
      Items = items;
      AddButton = new BeButton(addCaption, () => addOrEdit(Items, null));
      EditButton = new BeButton("Edit", () => addOrEdit(Items, Selected.Value));
      RemoveButton = new BeButton("Remove", () => Items.Remove(Selected.Value));
    }

    public IList<CheckedItemPresenter> Items { get; }
    public IViewableProperty<CheckedItemPresenter> Selected { get; } = new ViewableProperty<CheckedItemPresenter>();
    public BeButton AddButton { get; }
    public BeButton EditButton { get; }
    public BeButton RemoveButton { get; }

    public override void Print(PrettyPrinter printer)
    {
      PrintLine(printer, "List: " + myCaption);
      using (printer.IndentCookie())
      {
        if (Items.Count == 0 && !string.IsNullOrWhiteSpace(myEmptyListComment)) printer.Println(myEmptyListComment);
        foreach (var item in Items) printer.Println((item.IsChecked.Value ? "[x] " : "[ ] ") + myPresent(item.Value));
        AddButton.Print(printer);
      }
    }
  }
}
