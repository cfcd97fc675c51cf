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

    public static BeLinkButton GetLinkButton(string text, Lifetime lifetime, Action action) => new BeLinkButton(text, action);

    public static BeGrid GetGrid(GridOrientation orientation) => new BeGrid(orientation);

    public static BeLabel GetRichText(string text) => text.GetBeLabel();

    public static BeLabel GetHeader(string text) => new BeLabel(new RichStringModel(text, fontStyle: FontStyle.BOLD).ToModelRichText());

    public static BeSpanGrid GetSpanGrid(string columns, BeMarginType margin) => new BeSpanGrid(columns);

    public static IndefiniteProgress GetIndefiniteProgress() => new IndefiniteProgress();
  }

  public static class BeCreationExtensions
  {
    public static RichTextModel ToModelRichText(this string text) => new RichText(text).ToModelRichText();

    /// <summary>The frontend offers the variants the function gives for the text typed.</summary>
    public static BeTextBox WithSimpleCompletion(this BeTextBox textBox, Lifetime lifetime, Func<string, IEnumerable<string>> variants)
    {
      textBox.AutoComplete = new AutoCompleteSource(variants);
      return textBox;
    }

    public static BeLabel GetBeLabel(this string text) => new BeLabel(new RichText(text).ToModelRichText());

    public static BeLabel GetBeRichText(this RichTextModel text, object tooltip, bool wrap, object color) => new BeLabel(text);

    public static BeLabel GetBeRichText(this RichText text) => new BeLabel(text.ToModelRichText());

    /// <summary>A label showing the property's text, kept up to date.</summary>
    public static BeLabel GetBeRichText(this IProperty<RichText> text, Lifetime lifetime)
    {
      var label = new BeLabel(text.Value?.ToModelRichText() ?? new RichText("").ToModelRichText());
      text.Change.Advise(lifetime, change => label.Text = change.New.ToModelRichText());
      return label;
    }

    public static BeIcon GetBeIcon(this JetBrains.UI.Icons.IconId icon, IconHostBase iconHost) => new BeIcon(iconHost.Transform(icon));

    /// <summary>The control as the content of a dialog, whose buttons are added to it.</summary>
    public static BeDialog InDialog(this BeControl control, string title, string id) => new BeDialog(title, control, () => { });

    public static BeDialog WithCustomButton(this BeDialog dialog, string text, Lifetime lifetime, Action action, BeCommonBehavior behavior)
    {
      dialog.Buttons.Add((text, action, behavior));
      return dialog;
    }

    public static BeLabel GetMultilineLabel(this string text, string separator) => new BeLabel(new RichText(text).ToModelRichText());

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

    public static BeCheckbox GetBeCheckBox(this IProperty<bool> property, Lifetime lifetime, string text)
    {
      var checkbox = new BeCheckbox(text);
      property.Bind(lifetime, checkbox.Property, value => value, value => value);
      return checkbox;
    }

    public static BeControl WithDescription<T>(this T control, string description, Lifetime lifetime) where T : BeControl =>
      new BeLabeledControl(description, control);

    public static T WithMargin<T>(this T control, BeMargin margin) where T : BeControl
    {
      control.Margin = margin;
      return control;
    }

    public static BeLabel WithCustomTextSize(this BeLabel label, BeFontSize size)
    {
      label.FontSize = size;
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
    public static void FlowIntoRd<T, TTarget>(this IProperty<T> source, Lifetime lifetime, IViewableProperty<TTarget> target, Func<T, TTarget> convert)
    {
      target.Value = convert(source.Value);
      source.Change.Advise(lifetime, change => target.Value = convert(change.New));
    }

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
