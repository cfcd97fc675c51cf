// Stand-in for the backend's helpers that build Be controls (JetBrains.IDE.UI.Extensions): controls bound two ways to
// a property, grids, validation rules; and the IDE's dialog and icon hosts (JetBrains.IDE.UI).
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.Threading;
using JetBrains.Collections.Viewable;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Rider.Model;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.UI.RichText;

namespace JetBrains.IDE.UI.Extensions
{
  using JetBrains.Common.Util.DataPipes;
  using JetBrains.UI.Icons;

  public static class BeControls
  {
    public static BeSpacer GetSpacer() => new BeSpacer();

    public static BeSpanGrid GetSpanGrid(string columns) => new BeSpanGrid(columns);

    public static BeGrid GetGrid(GridOrientation orientation, params BeControl[] controls) =>
      GetGrid(orientation, controls.Select(control => (control, BeSizingType.Fill)).ToArray());

    public static BeGrid GetGrid(GridOrientation orientation, params (BeControl control, BeSizingType sizing)[] controls)
    {
      var grid = new BeGrid(orientation);
      grid.Items.AddRange(controls);
      return grid;
    }

    public static BeGrid GetAutoGrid(GridOrientation orientation, BeControl[] controls) =>
      GetGrid(orientation, controls.Select(control => (control, BeSizingType.Content)).ToArray());

    public static BeGrid GetAutoGrid(GridOrientation orientation = GridOrientation.Horizontal) => new BeGrid(orientation);

    /// <summary>
    /// In this stub the margin is ignored and the grid is built with none, whereas the IDE's helper
    /// applies the margin it is given.
    /// </summary>
    public static BeGrid GetEmptyGrid(GridOrientation orientation = GridOrientation.Horizontal, BeMarginType margin = BeMarginType.None) => new BeGrid(orientation);

    public static BeLinkButton GetLinkButton(string text, Lifetime lifetime, Action action) => new BeLinkButton(text, action);

    public static BeGrid GetGrid(GridOrientation orientation) => new BeGrid(orientation);

    public static BeRichText GetRichText(string text) => new BeRichText(text.ToModelRichText());

    /// <summary>
    /// The wrap flag is ignored here, whereas the IDE's helper makes the rich text wrap when it is
    /// true.
    /// </summary>
    public static BeRichText GetRichText(bool wrap = false) => new BeRichText(new RichTextModel(new RichStringModel[0]));

    public static BeHeader GetHeader(string text, IconModel icon = null, HeaderStyle style = HeaderStyle.L1) => new BeHeader(style, text, icon);

    public static BeCheckbox GetCheckBox(string text, string id, bool isChecked = false)
    {
      var checkbox = new BeCheckbox(text);
      checkbox.ControlId.Value = id;
      checkbox.Property.Value = isChecked;
      return checkbox;
    }

    public static BeRadioButton GetRadioButton(string text, bool isChecked)
    {
      var button = new BeRadioButton(text);
      button.Property.Value = isChecked;
      return button;
    }

    public static BeButton GetButton(string text, Lifetime lifetime, Action action) => new BeButton(text, action);

    public static BeButton GetButton(BeControl content, Lifetime lifetime, Action action) => new BeButton(content, action);

    public static BeActionButton GetActionButton(string groupId, string actionId, string text) => new BeActionButton(groupId, actionId, text);

    public static IconModel GetIcon(IconId icon, IIconHost iconHost) => ((IconHostBase) iconHost).Transform(icon);

    public static BeToggleButton GetToggleButton(IconModel icon, Lifetime lifetime, string tooltip)
    {
      var button = new BeToggleButton(null, icon);
      button.Tooltip.Value = tooltip;
      return button;
    }

    public static BeToggleButton GetToggleButton(BeControl content, Lifetime lifetime, string tooltip)
    {
      var button = new BeToggleButton(content);
      button.Tooltip.Value = tooltip;
      return button;
    }

    public static BeSplitControl GetSplitControl(BeControl first, BeControl second, float proportion) => new BeSplitControl(first, second, proportion);

    /// <summary>A combo box of the items, each shown by the presenter; choosing one (the frontend's Select) calls the action.</summary>
    public static BeChoice GetComboBox(Lifetime lifetime, IEnumerable<object> items, Func<Lifetime, object, object, BeControl> present, object selected,
      string id, Action<object> onSelected)
    {
      var list = items.ToList();
      var comboBox = new BeChoice(list.Select(item => present(lifetime, item, null)).ToList(), onSelected, list);
      comboBox.ControlId.Value = id;
      comboBox.Selected.Value = list.IndexOf(selected);
      return comboBox;
    }

    /// <summary>
    /// As with the empty grid, this stub drops the margin, whereas the IDE's helper applies it to
    /// the span grid.
    /// </summary>
    public static BeSpanGrid GetSpanGrid(string columns, BeMarginType margin) => new BeSpanGrid(columns);

    public static IndefiniteProgress GetIndefiniteProgress() => new IndefiniteProgress();
  }

  public static class BeCreationExtensions
  {
    /// <summary>The frontend offers the variants the function gives for the text typed.</summary>
    public static BeTextBox WithSimpleCompletion(this BeTextBox textBox, Lifetime lifetime, Func<string, IEnumerable<string>> variants)
    {
      textBox.AutoComplete = new AutoCompleteSource(variants);
      return textBox;
    }

    /// <summary>
    /// The wrap flag is ignored in this stub, whereas the IDE's helper makes the label's text wrap
    /// when it is true.
    /// </summary>
    public static BeLabel GetBeLabel(this string text, IconModel icon = null, bool wrap = false) => new BeLabel(text, icon);

    /// <summary>A label showing the property's text, kept up to date.</summary>
    public static BeLabel GetBeLabel(this IProperty<string> text, Lifetime lifetime)
    {
      var label = new BeLabel(text.Value);
      text.Change.Advise(lifetime, change => label.Text.Value = change.New);
      return label;
    }

    public static RichTextModel ToModelRichText(this string text) => new RichTextModel(new[] { new RichStringModel(text) });

    /// <summary>
    /// The icon and tooltip are set, but the wrap flag is ignored here, whereas the IDE's helper
    /// makes the text wrap when it is true.
    /// </summary>
    public static BeRichText GetBeRichText(this RichTextModel text, IconModel icon = null, bool wrap = false, string tooltip = null)
    {
      var richText = new BeRichText(text);
      richText.Icon.Value = icon;
      richText.Tooltip.Value = tooltip;
      return richText;
    }

    public static BeRichText GetBeRichText(this RichText text) => new BeRichText(text.ToModelRichText());

    public static BeRichText GetBeRichText(this RichStringModel text) => new BeRichText(new RichTextModel(new[] { text }));

    /// <summary>A label showing the property's text, kept up to date.</summary>
    public static BeRichText GetBeRichText(this IProperty<RichText> text, Lifetime lifetime)
    {
      var label = new BeRichText(text.Value?.ToModelRichText() ?? new RichText("").ToModelRichText());
      text.Change.Advise(lifetime, change => label.Text.Value = change.New.ToModelRichText());
      return label;
    }

    public static BeIcon GetBeIcon(this IconId icon, IconHostBase iconHost) => new BeIcon(iconHost.Transform(icon));

    public static BeIcon GetBeIcon(this IconModel icon) => new BeIcon(icon);

    public static IconModel GetIcon(this IconId icon, IIconHost iconHost) => ((IconHostBase) iconHost).Transform(icon);

    /// <summary>The control as the content of a dialog, whose buttons are added to it.</summary>
    public static BeDialog InDialog(this BeControl control, string title, string id) => new BeDialog(title, control, () => { });

    public static BeDialog WithCustomButton(this BeDialog dialog, string text, Lifetime lifetime, Action action, BeCommonBehavior behavior)
    {
      dialog.Buttons.Add((text, action, behavior));
      return dialog;
    }

    public static BeLabel GetMultilineLabel(this string text, string separator) => new BeLabel(text);

    public static BeButton GetButton(this string text, Lifetime lifetime, Action action) => new BeButton(text, action);

    public static BeGrid GetAutoGrid(this BeControl[] controls, GridOrientation orientation = GridOrientation.Horizontal) =>
      BeControls.GetAutoGrid(orientation, controls);

    public static BeTextBox GetBeTextBox(this IProperty<string> property, Lifetime lifetime)
    {
      var textBox = new BeTextBox();
      property.Bind(lifetime, textBox.Text, value => value, value => value);
      textBox.Text.Advise(lifetime, _ => textBox.Validate());
      return textBox;
    }

    /// <summary>
    /// In this stub readOnly is ignored and the text box stays editable, whereas the IDE's helper
    /// makes it read-only when asked.
    /// </summary>
    public static BeTextBox GetBeTextBox(this IProperty<string> property, Lifetime lifetime, bool readOnly, ValidationStyle validationStyle,
      BeInvalidValuePropagation propagation) => property.GetBeTextBox(lifetime);

    public static BeComboBox GetEditableBeComboBox(this IProperty<string> property, Lifetime lifetime, IEnumerable<string> items)
    {
      var comboBox = new BeComboBox(items);
      property.Bind(lifetime, comboBox.Text, value => value, value => value);
      comboBox.Text.Advise(lifetime, _ => comboBox.Validate());
      return comboBox;
    }

    public static BeSpinner GetBeSpinner(this IProperty<int> property, Lifetime lifetime, int min, int max)
    {
      var spinner = new BeSpinner(min, max);
      property.Bind(lifetime, spinner.Value, value => value, value => value);
      return spinner;
    }

    /// <summary>
    /// The enabled and threeState flags are ignored here, so the checkbox is always enabled with
    /// two states, whereas the IDE's helper honours both flags.
    /// </summary>
    public static BeCheckbox GetBeCheckBox(this IProperty<bool> property, Lifetime lifetime, string text, bool enabled = true, bool threeState = false)
    {
      var checkbox = new BeCheckbox(text);
      property.Bind(lifetime, checkbox.Property, value => value, value => value);
      return checkbox;
    }

    /// <summary>A toggle button showing the icons of its state, bound to the property both ways.</summary>
    public static BeToggleButton GetBeIconToggleButton(this IProperty<bool> property, Lifetime lifetime, IconModel icon, IconModel checkedIcon = null)
    {
      var button = new BeToggleButton(null, icon, checkedIcon);
      property.Bind(lifetime, button.IsChecked, value => value, value => value);
      return button;
    }

    public static BeToggleButton GetToggleButton(this BeLabel label, Lifetime lifetime, string tooltip) => BeControls.GetToggleButton(label, lifetime, tooltip);

    /// <summary>Radio buttons of which one is checked at a time.</summary>
    public static void SetSingleSelection(this IEnumerable<BeCheckbox> buttons, Lifetime lifetime)
    {
      var all = buttons.ToList();
      foreach (var button in all)
        button.Property.Advise(lifetime, isChecked =>
        {
          if (!isChecked) return;
          foreach (var other in all.Where(other => other != button)) other.Property.Value = false;
        });
    }

    public static BeControl WithDescription<T>(this T control, string description, Lifetime lifetime) where T : BeControl =>
      new BeLabeledControl(description, control);



    public static T WithCustomTextSize<T>(this T label, BeFontSize size) where T : BeControl
    {
      switch (label)
      {
        case BeLabel plain:
          plain.FontSize = size;
          break;
        case BeRichText rich:
          rich.FontSize = size;
          break;
      }
      return label;
    }


    /// <summary>A tree of the items and, under each, the items its children give (following the collections as they
    /// change); each node's row is what the factory makes for the item, its checkbox and its tree properties.</summary>
    public static BeTreeWithCheckBoxes GetBeTreeWithCheckBoxes<T>(this IReadonlyCollectionEvents<T> items, Lifetime lifetime,
      Func<Lifetime, T, CheckBoxListNodeProperties, TreeNodeProperties, List<BeControl>> createRow, Func<T, IReadonlyCollectionEvents<T>> children)
    {
      var tree = new BeTreeWithCheckBoxes();
      AddNodes(lifetime, items, tree.Nodes, createRow, children);
      return tree;
    }

    private static void AddNodes<T>(Lifetime lifetime, IReadonlyCollectionEvents<T> items, List<BeTreeNode> nodes,
      Func<Lifetime, T, CheckBoxListNodeProperties, TreeNodeProperties, List<BeControl>> createRow, Func<T, IReadonlyCollectionEvents<T>> children) =>
      items.ForEachItem(lifetime, (nodeLifetime, item) =>
      {
        var node = new BeTreeNode(new CheckBoxListNodeProperties(new Property<bool?>("Included", false),
          new ListNodeProperties(new Property<bool>("Selected", false))), new TreeNodeProperties(new Property<bool>("Expanded", false)));
        node.Row.AddRange(createRow(nodeLifetime, item, node.CheckBox, node.Tree));
        nodes.Add(node);
        nodeLifetime.OnTermination(() => nodes.Remove(node));
        AddNodes(nodeLifetime, children(item), node.Children, createRow, children);
      });

    /// <summary>The target takes the source's value, converted, now and at each change.</summary>
    public static void FlowIntoRd<T, TTarget>(this IProperty<T> source, Lifetime lifetime, IViewableProperty<TTarget> target, Func<T, TTarget> convert) =>
      source.FlowInto(lifetime, target, convert);

    public static void FlowIntoRd<T>(this IProperty<T> source, Lifetime lifetime, IViewableProperty<T> target) => source.FlowIntoRd(lifetime, target, value => value);

    public static void FlowIntoRd<T>(this IViewableProperty<T> source, Lifetime lifetime, IViewableProperty<T> target) =>
      source.Advise(lifetime, value => target.Value = value);

    /// <summary>Binds a control's property to the source both ways, converting between their values.</summary>
    internal static void Bind<T, TControl>(this IProperty<T> source, Lifetime lifetime, IViewableProperty<TControl> control,
      Func<T, TControl> convert, Func<TControl, T> convertBack)
    {
      control.Value = convert(source.Value);
      source.Change.Advise(lifetime, change => control.Value = convert(change.New));
      control.Advise(lifetime, value => source.Value = convertBack(value));
    }
  }
}

namespace JetBrains.IDE.UI.Extensions.BeUtil
{
  public static class BeUtilEx
  {
    /// <summary>The frontend's property takes the property's value, now and at each change.</summary>
    public static void FlowIntoRd<T>(this IProperty<T> source, Lifetime lifetime, IViewableProperty<T> target) =>
      source.FlowIntoRd(lifetime, target, value => value);
  }
}

namespace JetBrains.IDE.UI.Extensions
{
  using JetBrains.Common.Util.DataPipes;

  public static class RdListEx
  {
    /// <summary>Keeps the Rd list holding what the function makes of the list's items, in their order, while the lifetime lasts.</summary>
    public static void BindToRdList<T, TView>(this ListEvents<T> list, Lifetime lifetime, IViewableList<TView> rdList, Func<T, TView> convert)
    {
      var sources = new List<T>();
      rdList.Clear();
      list.AddRemove.Advise(lifetime, args =>
      {
        if (args.Action == AddRemove.Add)
        {
          var index = args.IsAcknowledging ? sources.Count : list.IndexOf(args.Value);
          sources.Insert(index, args.Value);
          rdList.Insert(index, convert(args.Value));
        }
        else
        {
          var index = sources.IndexOf(args.Value);
          sources.RemoveAt(index);
          rdList.RemoveAt(index);
        }
      });
      lifetime.OnTermination(rdList.Clear);
    }
  }

  public static class BeLayouterExtensions
  {
    public static T WithMargin<T>(this T control, BeMargin margin) where T : BeControl
    {
      control.Margin = margin;
      return control;
    }

    public static T WithMargin<T>(this T control, BeMargin margin, Lifetime lifetime) where T : BeControl => control.WithMargin(margin);

    public static T WithColor<T>(this T control, AbstractColor color, Lifetime lifetime) where T : BeControl
    {
      control.Color = color;
      return control;
    }
  }

  public static class BeContainerExtensions
  {
    public static BeToolbar InToolbar(this BeGrid grid) => new BeToolbar(grid);

    public static BeBorder InBorder(this BeControl control, BeShowBorders borders = BeShowBorders.All) => new BeBorder(control, borders);

    /// <summary>The control with an indefinite progress over it while the flag is on.</summary>
    public static BeIndefiniteProgress WithIndefiniteProgress(this BeControl control, Lifetime lifetime, IDataProvider<bool> inProgress)
    {
      var progress = new BeIndefiniteProgress(control);
      inProgress?.Subscribe(lifetime, value => progress.InProgress.Value = value);
      return progress;
    }

    /// <summary>The controls under this one, depth first.</summary>
    public static IEnumerable<T> Descendants<T>(this BeControl control) where T : BeControl =>
      control.Children.SelectMany(child => (child is T found ? new[] { found } : new T[0]).Concat(child.Descendants<T>()));
  }
}

namespace JetBrains.IDE.UI.Extensions.Validation
{
  public static class BeValidationExtensions
  {
    /// <summary>The text box shows the error while the rule rejects its text.</summary>
    public static BeTextBox WithValidationRule(this BeTextBox textBox, Lifetime lifetime, Func<string, bool> isValid, string error)
    {
      textBox.AddRule(text => isValid(text) ? null : error);
      return textBox;
    }

    /// <summary>The text box shows what the rule says of its text, while it says something.</summary>
    public static BeTextBox WithValidationRule(this BeTextBox textBox, Lifetime lifetime, Func<string, string> validate)
    {
      textBox.AddRule(validate);
      return textBox;
    }
  }
}

namespace JetBrains.ReSharper.Feature.Services.UI.Validation
{
  public static class BeTextValidationExtensions
  {
    public static T WithTextNotEmpty<T>(this T textBox, Lifetime lifetime) where T : BeTextBox
    {
      textBox.AddRule(text => text.Trim().Length == 0 ? "The value can't be empty" : null);
      return textBox;
    }

    public static T WithValidFileName<T>(this T textBox, Lifetime lifetime, string name) where T : BeTextBox
    {
      textBox.AddRule(text => text.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0 ? null : name + " can't contain characters not allowed in a file name");
      return textBox;
    }
  }
}

namespace JetBrains.IDE.UI.Extensions.PathActions
{
  /// <summary>Checks of a path that a folder chooser makes: it exists, it is no system folder, a relative one has a base.</summary>
  public enum BeSimplePathValidationRules { Exists, NoSystemDirectories, IsRelativeTo }
}

namespace JetBrains.IDE.UI
{
  public interface IDialogHost
  {
    void Show(Func<Lifetime, BeDialog> createDialog);
    void ShowModal(Lifetime lifetime, IShellLocks shellLocks, string id, string title, Func<Lifetime, BeControl> createContent, Action onOk,
      Action onCancel = null, BeControlSize size = null);
  }

  /// <summary>Keeps the dialog shown until the frontend's OK closes it.</summary>
  [JetBrains.Application.ShellComponent]
  public class DialogHost : IDialogHost
  {
    private readonly Lifetime myLifetime;

    public DialogHost(Lifetime lifetime) { myLifetime = lifetime; }

    public IViewableProperty<BeDialog> Dialog { get; } = new ViewableProperty<BeDialog>();

    public void Show(Func<Lifetime, BeDialog> createDialog)
    {
      var definition = Lifetime.Define(myLifetime, "Dialog");
      var dialog = createDialog(definition.Lifetime);
      dialog.Closed += () =>
      {
        definition.Terminate();
        Dialog.Value = null;
      };
      Dialog.Value = dialog;
    }

    /// <summary>Shows the content as a dialog whose OK runs the action; nothing here waits for it to close.</summary>
    public void ShowModal(Lifetime lifetime, IShellLocks shellLocks, string id, string title, Func<Lifetime, BeControl> createContent, Action onOk,
      Action onCancel = null, BeControlSize size = null) =>
      Show(dialogLifetime => new BeDialog(title, createContent(dialogLifetime), onOk));
  }

  public interface IIconHost { }

  public abstract class IconHostBase : IIconHost
  {
    /// <summary>The icon as the frontend draws it.</summary>
    public JetBrains.Rider.Model.IconModel Transform(JetBrains.UI.Icons.IconId iconId) => iconId == null ? null : new JetBrains.Rider.Model.IconModel(iconId.Name);
  }
}

namespace JetBrains.ReSharper.Host.Platform.Icons
{
  [JetBrains.Application.ShellComponent]
  public class IconHost : JetBrains.IDE.UI.IconHostBase { }
}
