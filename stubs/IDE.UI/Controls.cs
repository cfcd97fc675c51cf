// Stand-in for Rider's Be controls (JetBrains.Rider.Model.UIAutomation), the controls that the backend builds for the
// frontend to show (options pages, dialogs, tool window tabs): each holds its values in viewable properties and prints
// itself with them.
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Collections.Viewable;
using JetBrains.Rd.Base;
using JetBrains.Rd.Util;
using JetBrains.Rider.Model;

namespace JetBrains.Rider.Model.UIAutomation
{
  public enum GridOrientation { Horizontal, Vertical }
  public enum BeSizingType { Fill, Star, Content, AutoSize }
  public enum BeMarginType { None, Small, Basic, Pixel, PixelScaled, SpaceUnit, PX }

  [Flags]
  public enum BeCommonBehavior { None = 0, IsDefaultButton = 1, DialogOkButton = 2, DialogCancelButton = 4, IsDefaultCancelButton = 8 }

  /// <summary>A margin's size in its unit.</summary>
  public sealed class BeMarginItem
  {
    public BeMarginItem(BeMarginType type, int value) { Type = type; Value = value; }

    public BeMarginType Type { get; }
    public int Value { get; }
  }
  public enum BeFontSize { Par }
  public enum BeScrollSettings { Both }
  public enum ValidationStates { Success, Error }

  public sealed class BeMargin
  {
    internal BeMargin(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
    public BeMargin(BeMarginItem left, BeMarginItem top, BeMarginItem right, BeMarginItem bottom) : this(left.Value, top.Value, right.Value, bottom.Value) { }

    public int Left { get; }
    public int Top { get; }
    public int Right { get; }
    public int Bottom { get; }
  }

  public static class BeMargins
  {
    public static BeMargin Create(int left, int top, int right = 0, int bottom = 0) => new BeMargin(left, top, right, bottom);

    /// <summary>A margin on one side (Left, Top) or all around (All).</summary>
    public static BeMargin Create((BeMarginType type, int value) margin) => new BeMargin(margin.value, margin.value, margin.value, margin.value);

    public static BeMargin Create((BeMarginType type, int value) left, (BeMarginType type, int value) top,
      (BeMarginType type, int value) right, (BeMarginType type, int value) bottom) => new BeMargin(left.value, top.value, right.value, bottom.value);
  }

  public abstract class BeControl : IPrintable
  {
    public IViewableProperty<bool> Enabled { get; } = new ViewableProperty<bool>(true);
    public BeMargin Margin { get; set; }

    /// <summary>One line for the control (and its own lines below it, indented, for the controls it holds).</summary>
    public abstract void Print(PrettyPrinter printer);

    protected void PrintLine(PrettyPrinter printer, string text) => printer.Println(text + (Enabled.Value ? "" : " (disabled)"));

    /// <summary>On the wire a control goes as its printed lines, which the frontend's copy shows.</summary>
    public static readonly JetBrains.Rd.CtxReadDelegate<BeControl> Read = (ctx, reader) =>
      reader.ReadString() is string text ? new BePrintedControl(text) : null;

    public static readonly JetBrains.Rd.CtxWriteDelegate<BeControl> Write = (ctx, writer, value) =>
    {
      if (value == null)
      {
        writer.Write((string) null);
        return;
      }
      var printer = new PrettyPrinter();
      value.Print(printer);
      writer.Write(printer.ToString());
    };
  }

  /// <summary>A control as the frontend received it.</summary>
  public sealed class BePrintedControl : BeControl
  {
    private readonly string myText;

    public BePrintedControl(string text) { myText = text; }

    public override void Print(PrettyPrinter printer)
    {
      foreach (var line in myText.TrimEnd().Split('\n')) printer.Println(line.TrimEnd('\r'));
    }
  }

  public class BeLabel : BeControl
  {
    public BeLabel(RichTextModel text) { Text = text; }

    public RichTextModel Text { get; set; }
    public BeFontSize? FontSize { get; set; }

    public override void Print(PrettyPrinter printer) => PrintLine(printer, "Label: " + Text);
  }

  public class BeSpacer : BeControl
  {
    public override void Print(PrettyPrinter printer) => PrintLine(printer, "Spacer");
  }

  public class BeCheckbox : BeControl
  {
    public BeCheckbox(string text) { Text = text; }

    public string Text { get; }
    public IViewableProperty<bool> Property { get; } = new ViewableProperty<bool>();

    public override void Print(PrettyPrinter printer) => PrintLine(printer, (Property.Value ? "[x] " : "[ ] ") + Text);
  }

  public class BeTextBox : BeControl
  {
    private readonly List<Func<string, string>> myRules = new List<Func<string, string>>();

    /// <summary>Asks the frontend to focus the text box.</summary>
    public ISignal<JetBrains.Core.Unit> Focus { get; } = new Signal<JetBrains.Core.Unit>();

    public IViewableProperty<string> Text { get; } = new ViewableProperty<string>();
    /// <summary>What the first failing validation rule says of the text, null while all pass.</summary>
    public IViewableProperty<string> ValidationError { get; } = new ViewableProperty<string>();
    /// <summary>The variants the frontend offers for the text typed, if any.</summary>
    public AutoCompleteSource AutoComplete { get; set; }

    internal void AddRule(Func<string, string> rule)
    {
      myRules.Add(rule);
      Validate();
    }

    internal void Validate() => ValidationError.Value = myRules.Select(rule => rule(Text.Value ?? "")).FirstOrDefault(error => error != null);

    public override void Print(PrettyPrinter printer) =>
      PrintLine(printer, "TextBox: \"" + Text.Value + "\"" + (ValidationError.Value == null ? "" : " (error: " + ValidationError.Value + ")") +
        (AutoComplete == null ? "" : " (completion: " + string.Join(", ", AutoComplete.GetVariants(Text.Value ?? "")) + ")"));
  }

  public class BeComboBox : BeTextBox
  {
    public BeComboBox(IEnumerable<string> items) { Items = items.ToList(); }

    public IReadOnlyList<string> Items { get; }

    public override void Print(PrettyPrinter printer) => PrintLine(printer, "ComboBox: \"" + Text.Value + "\" of [" + string.Join(", ", Items) + "]");
  }

  public class BeSpinner : BeControl
  {
    public BeSpinner(int min, int max) { Min = min; Max = max; }

    public int Min { get; }
    public int Max { get; }
    public IViewableProperty<int> Value { get; } = new ViewableProperty<int>();

    public override void Print(PrettyPrinter printer) => PrintLine(printer, $"Spinner [{Min}..{Max}]: {Value.Value}");
  }

  public class BeButton : BeControl
  {
    private readonly Action myAction;

    public BeButton(string text, Action action)
    {
      Text = text;
      myAction = action;
    }

    public string Text { get; }

    /// <summary>What the frontend does when the user presses it.</summary>
    public void Click()
    {
      if (Enabled.Value) myAction();
    }

    public override void Print(PrettyPrinter printer) => PrintLine(printer, "Button: " + Text);
  }

  public class BeLinkButton : BeButton
  {
    public BeLinkButton(string text, Action action) : base(text, action) { }

    public override void Print(PrettyPrinter printer) => PrintLine(printer, "Link: " + Text);
  }

  public class BeIcon : BeControl
  {
    public BeIcon(IconModel icon) { Icon = icon; }

    public IconModel Icon { get; }

    public override void Print(PrettyPrinter printer) => PrintLine(printer, "Icon: " + Icon);
  }

  /// <summary>One choice of several; the selected one by its index.</summary>
  public class BeRadioGroup : BeControl
  {
    public BeRadioGroup(string caption, IEnumerable<string> options)
    {
      Caption = caption;
      Options = options.ToList();
    }

    public string Caption { get; }
    public IReadOnlyList<string> Options { get; }
    public IViewableProperty<int> Selected { get; } = new ViewableProperty<int>(-1);

    public override void Print(PrettyPrinter printer) =>
      PrintLine(printer, Caption + " " + string.Join("  ", Options.Select((option, index) => (index == Selected.Value ? "(o) " : "( ) ") + option)));
  }

  /// <summary>A control with its description before it.</summary>
  public class BeLabeledControl : BeControl
  {
    public BeLabeledControl(string description, BeControl control)
    {
      Description = description;
      Control = control;
    }

    public string Description { get; }
    public BeControl Control { get; }

    public override void Print(PrettyPrinter printer)
    {
      printer.Print(Description + " ");
      Control.Print(printer);
    }
  }

  public class BeGrid : BeControl
  {
    public BeGrid(GridOrientation orientation) { Orientation = orientation; }

    public GridOrientation Orientation { get; }
    public List<(BeControl control, BeSizingType sizing)> Items { get; } = new List<(BeControl, BeSizingType)>();

    public void AddElement(BeControl control) => Items.Add((control, BeSizingType.Content));

    public override void Print(PrettyPrinter printer)
    {
      PrintLine(printer, "Grid (" + Orientation + ")");
      using (printer.IndentCookie())
        foreach (var (control, _) in Items) control.Print(printer);
    }
  }

  /// <summary>Rows of elements under columns given as `auto,*`.</summary>
  public class BeSpanGrid : BeControl
  {
    public BeSpanGrid(string columns) { Columns = columns; }

    public string Columns { get; }
    public List<List<BeControl>> Rows { get; } = new List<List<BeControl>>();

    public void AddColumnElementToNewRow(BeControl element, BeSizingType sizing = BeSizingType.Fill, int columnSpan = 1) =>
      Rows.Add(new List<BeControl> { element });

    public void AddColumnElementToLastRow(BeControl element) => Rows.Last().Add(element);

    public void AddColumnElementsToNewRow(BeSizingType sizing, bool atEnd = false, params (BeControl control, int span)[] columns) =>
      Rows.Add(columns.Select(column => column.control).ToList());

    public override void Print(PrettyPrinter printer)
    {
      PrintLine(printer, "Grid (" + Columns + ")");
      using (printer.IndentCookie())
        foreach (var control in Rows.SelectMany(row => row)) control.Print(printer);
    }
  }

  public sealed class BeControlSize
  {
    internal BeControlSize(int width, int height) { Width = width; Height = height; }

    public int Width { get; }
    public int Height { get; }
  }

  public static class BeControlSizes
  {
    public static BeControlSize GetCustomSize(int width, int height) => new BeControlSize(width, height);
  }

  /// <summary>A tree whose nodes are rows of controls with a checkbox (checked, unchecked, or mixed: null); a node's
  /// children show while it is expanded.</summary>
  public class BeTreeWithCheckBoxes : BeControl
  {
    public BeTreeConfiguration Configuration { get; } = new BeTreeConfiguration();
    public List<BeTreeNode> Nodes { get; } = new List<BeTreeNode>();

    public override void Print(PrettyPrinter printer)
    {
      PrintLine(printer, "Tree");
      using (printer.IndentCookie())
        foreach (var node in Nodes) node.Print(printer);
    }
  }

  public sealed class BeTreeConfiguration
  {
    public IViewableProperty<BeScrollSettings> AutoScroll { get; } = new ViewableProperty<BeScrollSettings>();
  }

  public sealed class BeTreeNode
  {
    internal BeTreeNode(CheckBoxListNodeProperties checkBox, TreeNodeProperties tree)
    {
      CheckBox = checkBox;
      Tree = tree;
    }

    public CheckBoxListNodeProperties CheckBox { get; }
    public TreeNodeProperties Tree { get; }
    public List<BeControl> Row { get; } = new List<BeControl>();
    public List<BeTreeNode> Children { get; } = new List<BeTreeNode>();

    internal void Print(PrettyPrinter printer)
    {
      var included = CheckBox.Included.Value;
      printer.Print(included == null ? "[-] " : included.Value ? "[x] " : "[ ] ");
      if (CheckBox.ListNodeProperties.Selected.Value) printer.Print("(selected) ");
      foreach (var control in Row) control.Print(printer);
      if (!Tree.Expanded.Value) return;
      using (printer.IndentCookie())
        foreach (var child in Children) child.Print(printer);
    }
  }

  public sealed class CheckBoxListNodeProperties
  {
    internal CheckBoxListNodeProperties(JetBrains.DataFlow.IProperty<bool?> included, ListNodeProperties listNodeProperties)
    {
      Included = included;
      ListNodeProperties = listNodeProperties;
    }

    public JetBrains.DataFlow.IProperty<bool?> Included { get; }
    public ListNodeProperties ListNodeProperties { get; }
  }

  public sealed class ListNodeProperties
  {
    internal ListNodeProperties(JetBrains.DataFlow.IProperty<bool> selected) { Selected = selected; }

    public JetBrains.DataFlow.IProperty<bool> Selected { get; }
  }

  public sealed class TreeNodeProperties
  {
    internal TreeNodeProperties(JetBrains.DataFlow.IProperty<bool> expanded) { Expanded = expanded; }

    public JetBrains.DataFlow.IProperty<bool> Expanded { get; }
  }

  /// <summary>A dialog's content; the frontend's OK applies it.</summary>
  public class BeDialog : BeControl
  {
    private readonly Action myOk;

    public BeDialog(string title, BeControl content, Action ok)
    {
      Title = title;
      Content = content;
      myOk = ok;
    }

    public string Title { get; }
    public BeControl Content { get; }
    public event Action Closed;
    public List<(string Text, Action Action, BeCommonBehavior Behavior)> Buttons { get; } = new List<(string, Action, BeCommonBehavior)>();

    /// <summary>The frontend's click on a button: runs its action and closes the dialog.</summary>
    public void Click(string text)
    {
      Buttons.Single(button => button.Text == text).Action?.Invoke();
      Closed?.Invoke();
    }

    public void Ok()
    {
      myOk();
      Closed?.Invoke();
    }

    public override void Print(PrettyPrinter printer)
    {
      PrintLine(printer, "Dialog: " + Title);
      using (printer.IndentCookie())
      {
        Content.Print(printer);
        foreach (var button in Buttons) printer.Println("[" + button.Text + "]");
      }
    }
  }
}
