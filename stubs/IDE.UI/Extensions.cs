// Stand-in for the backend's helpers that build Be controls (JetBrains.IDE.UI.Extensions): controls bound two ways to
// a property, grids, validation rules; and the IDE's dialog and icon hosts (JetBrains.IDE.UI).
using System;
using System.Collections.Generic;
using System.Linq;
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
  }

  public static class BeCreationExtensions
  {
    public static BeLabel GetBeLabel(this string text) => new BeLabel(new RichText(text).ToModelRichText());

    public static BeLabel GetBeRichText(this RichTextModel text, object tooltip, bool wrap, object color) => new BeLabel(text);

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
  }

  public interface IIconHost { }

  public abstract class IconHostBase : IIconHost { }
}

namespace JetBrains.ReSharper.Host.Platform.Icons
{
  [JetBrains.Application.ShellComponent]
  public class IconHost : JetBrains.IDE.UI.IconHostBase { }
}
