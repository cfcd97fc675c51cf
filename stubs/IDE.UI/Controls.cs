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
  public enum GridOrientation { Horizontal, Vertical, HORIZONTAL = Horizontal, ROW = Horizontal, X_AXIS = Horizontal, VERTICAL = Vertical, COLUMN = Vertical, Y_AXIS = Vertical }
  public enum BeSizingType { Fill, Star, Content, Fit, Auto, Measure, AutoSize, FILL = Fill, FULL = Fill, AUTO = Auto }
  public enum BeAlignment { Start, Center, Stretch, MiddleLeft, MiddleRight, STRETCH = Stretch, MIDDLE_LEFT = MiddleLeft, MIDDLE_RIGHT = MiddleRight }
  public enum BeMarginType { None, Small, Basic, Pixel, PixelScaled, SpaceUnit, All, Left, Top, StandardPadding5, PX, ALL = All }
  public enum ControlVisibility { Visible, Collapsed }
  public enum HeaderStyle { L1, Start, START = Start }
  public enum BeShowBorders { None, Columns, Right, All, COLUMNS = Columns }
  public enum ValidationStyle { ErrorIndicator, ERROR_INDICATOR = ErrorIndicator }
  public enum BeInvalidValuePropagation { FlowIntoField, FLOW_INTO_FIELD = FlowIntoField }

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
  public enum BeScrollSettings { Both, VerticalScrollbar, VERTICAL_SCROLLBAR = VerticalScrollbar }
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
    public static BeMargin Create((BeMarginType type, int value) margin) =>
      margin.type == BeMarginType.Left ? new BeMargin(margin.value, 0, 0, 0) :
      margin.type == BeMarginType.Top ? new BeMargin(0, margin.value, 0, 0) : new BeMargin(margin.value, margin.value, margin.value, margin.value);

    /// <summary>Standard paddings: a step of the type's size on each side.</summary>
    public static BeMargin Create(BeMarginType left, BeMarginType top, BeMarginType right, BeMarginType bottom) =>
      new BeMargin(Size(left), Size(top), Size(right), Size(bottom));

    private static int Size(BeMarginType type) => type == BeMarginType.StandardPadding5 ? 5 : type == BeMarginType.None ? 0 : 1;

    public static BeMargin Create((BeMarginType type, int value) left, (BeMarginType type, int value) top,
      (BeMarginType type, int value) right, (BeMarginType type, int value) bottom) => new BeMargin(left.value, top.value, right.value, bottom.value);
  }

  public abstract class BeControl : IPrintable
  {
    public IViewableProperty<bool> Enabled { get; } = new ViewableProperty<bool>(true);
    public BeMargin Margin { get; set; }
    public IViewableProperty<string> ControlId { get; } = new ViewableProperty<string>();
    public IViewableProperty<string> Tooltip { get; } = new ViewableProperty<string>();
    public IViewableProperty<ControlVisibility> Visible { get; } = new ViewableProperty<ControlVisibility>(ControlVisibility.Visible);
    /// <summary>The theme's colour the backend gives the control, if any.</summary>
    public AbstractColor Color { get; set; }

    /// <summary>The controls this one holds.</summary>
    public virtual IEnumerable<BeControl> Children => Enumerable.Empty<BeControl>();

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
    public BeLabel(string text, IconModel icon = null)
    {
      Text.Value = text;
      Icon = icon;
    }

    public IViewableProperty<string> Text { get; } = new ViewableProperty<string>();
    public IconModel Icon { get; }
    public BeFontSize? FontSize { get; set; }

    public override void Print(PrettyPrinter printer) => PrintLine(printer, "Label: " + (Icon == null ? "" : "[" + Icon + "] ") + Text.Value);
  }

  /// <summary>Text in runs of their own colours and styles.</summary>
  public class BeRichText : BeControl
  {
    public BeRichText(RichTextModel text) { Text.Value = text; }

    public IViewableProperty<RichTextModel> Text { get; } = new ViewableProperty<RichTextModel>();
    public IViewableProperty<IconModel> Icon { get; } = new ViewableProperty<IconModel>();
    public BeFontSize? FontSize { get; set; }

    public void SetText(string text) => Text.Value = new RichTextModel(new[] { new RichStringModel(text) });

    public override void Print(PrettyPrinter printer) => PrintLine(printer, "Label: " + (Icon.Value == null ? "" : "[" + Icon.Value + "] ") + Text.Value);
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

    public BeButton(BeControl content, Action action) : this((string) null, action) { Content = content; }

    public string Text { get; }
    public BeControl Content { get; }
    public IViewableProperty<bool> IsMouseOver { get; } = new ViewableProperty<bool>();

    /// <summary>What the frontend does when the user presses it.</summary>
    public void Click()
    {
      if (Enabled.Value) myAction();
    }

    public override void Print(PrettyPrinter printer)
    {
      PrintLine(printer, "Button: " + Text);
      if (Content != null)
        using (printer.IndentCookie()) Content.Print(printer);
    }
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
    public override IEnumerable<BeControl> Children => new[] { Control };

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
    public override IEnumerable<BeControl> Children => Items.Select(item => item.control);

    public void AddElement(BeControl control) => Items.Add((control, BeSizingType.Content));

    /// <summary>
    /// This stub drops the alignment and keeps only the control and its sizing, unlike Rider's
    /// grid, which applies the alignment to the element it adds.
    /// </summary>
    public BeGrid AddElement(BeControl control, BeSizingType sizingType, BeAlignment alignment = BeAlignment.Start)
    {
      Items.Add((control, sizingType));
      return this;
    }

    public BeGrid AddElements(params (BeControl control, BeSizingType sizing)[] controls)
    {
      Items.AddRange(controls);
      return this;
    }

    public BeGrid AddElements(params BeControl[] controls)
    {
      foreach (var control in controls) AddElement(control);
      return this;
    }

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
    public override IEnumerable<BeControl> Children => Rows.SelectMany(row => row);

    /// <summary>
    /// This stub drops the sizing and the column span and adds the element as a row of its own,
    /// unlike Rider's span grid, which lays the row out by them.
    /// </summary>
    public void AddColumnElementToNewRow(BeControl element, BeSizingType sizing = BeSizingType.Fill, int columnSpan = 1) =>
      Rows.Add(new List<BeControl> { element });

    public void AddColumnElementToLastRow(BeControl element) => Rows.Last().Add(element);

    /// <summary>
    /// This stub drops the sizing, the atEnd flag and each column's span and keeps only the
    /// controls in the new row, unlike Rider's span grid, which lays the columns out by them.
    /// </summary>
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
    /// <summary>The action group of the rows' context menu, and the action a double click or Enter runs.</summary>
    public string ContextMenuGroupId { get; set; }
    public string DefaultActionId { get; set; }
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
    /// <summary>Fired on a double click or Enter on the row.</summary>
    public JetBrains.DataFlow.SimpleSignal Signal { get; } = new JetBrains.DataFlow.SimpleSignal(JetBrains.Lifetimes.Lifetime.Eternal, "Signal");
    /// <summary>The row's id in the data contexts the frontend asks for.</summary>
    public IViewableProperty<string> Id { get; } = new ViewableProperty<string>();
  }

  public sealed class TreeNodeProperties
  {
    internal TreeNodeProperties(JetBrains.DataFlow.IProperty<bool> expanded) { Expanded = expanded; }

    public JetBrains.DataFlow.IProperty<bool> Expanded { get; }
    /// <summary>The elements of the node's children, in order.</summary>
    public JetBrains.DataFlow.IListEvents<object> Children { get; } = new JetBrains.DataFlow.ListEvents<object>(JetBrains.Lifetimes.Lifetime.Eternal, "Children");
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
    public override IEnumerable<BeControl> Children => new[] { Content };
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

namespace JetBrains.Rider.Model.UIAutomation
{
  using JetBrains.DataFlow;

  public class BeToggleButton : BeControl
  {
    public BeToggleButton(BeControl content, IconModel icon = null, IconModel checkedIcon = null)
    {
      Content = content;
      Icon = icon;
      CheckedIcon = checkedIcon;
    }

    public BeControl Content { get; }
    public IconModel Icon { get; }
    public IconModel CheckedIcon { get; }
    public IViewableProperty<bool> IsChecked { get; } = new ViewableProperty<bool>();
    public IViewableProperty<bool> UseLabelRenderer { get; } = new ViewableProperty<bool>();

    public override void Print(PrettyPrinter printer)
    {
      PrintLine(printer, (IsChecked.Value ? "[on] " : "[off] ") + (IsChecked.Value && CheckedIcon != null ? CheckedIcon : Icon) + " " + Tooltip.Value);
      if (Content != null)
        using (printer.IndentCookie()) Content.Print(printer);
    }
  }

  public class BeRadioButton : BeCheckbox
  {
    public BeRadioButton(string text) : base(text) { }

    public override void Print(PrettyPrinter printer) => PrintLine(printer, (Property.Value ? "(o) " : "( ) ") + Text);
  }

  /// <summary>A button that runs an action of a group, as the frontend's action system does.</summary>
  public class BeActionButton : BeControl
  {
    public BeActionButton(string groupId, string actionId, string text)
    {
      GroupId = groupId;
      ActionId = actionId;
      Text = text;
    }

    public string GroupId { get; }
    public string ActionId { get; }
    public string Text { get; }

    public override void Print(PrettyPrinter printer) => PrintLine(printer, "Action: " + ActionId + " " + Text);
  }

  /// <summary>One of the items, each shown as its control; the selected one by its index.</summary>
  public class BeChoice : BeControl
  {
    private readonly Action<object> myOnSelected;
    private readonly IReadOnlyList<object> myItems;

    public BeChoice(IReadOnlyList<BeControl> rows, Action<object> onSelected, IReadOnlyList<object> items)
    {
      Rows = rows;
      myOnSelected = onSelected;
      myItems = items;
    }

    public IReadOnlyList<BeControl> Rows { get; }
    public IViewableProperty<int> Selected { get; } = new ViewableProperty<int>(-1);

    /// <summary>What the frontend does when the user chooses the item at the index.</summary>
    public void Select(int index)
    {
      Selected.Value = index;
      myOnSelected(myItems[index]);
    }

    public override void Print(PrettyPrinter printer)
    {
      PrintLine(printer, "ComboBox");
      using (printer.IndentCookie())
        for (var i = 0; i < Rows.Count; i++)
        {
          printer.Print(i == Selected.Value ? "(o) " : "( ) ");
          Rows[i].Print(printer);
        }
    }
  }

  public class BeSeparator : BeControl
  {
    public BeSeparator(GridOrientation orientation = GridOrientation.Horizontal) { Orientation = orientation; }

    public GridOrientation Orientation { get; }

    public override void Print(PrettyPrinter printer) => PrintLine(printer, "|");
  }

  public class BeHeader : BeControl
  {
    public BeHeader(HeaderStyle style, string text = null, IconModel icon = null)
    {
      Style = style;
      Text = text;
      Icon = icon;
    }

    public HeaderStyle Style { get; }
    public string Text { get; }
    public IconModel Icon { get; }

    public override void Print(PrettyPrinter printer) => PrintLine(printer, "Header: " + Text);
  }

  public class BeSearchBox : BeControl
  {
    public IViewableProperty<string> Text { get; } = new ViewableProperty<string>();

    public override void Print(PrettyPrinter printer) => PrintLine(printer, "Search: \"" + Text.Value + "\"");
  }

  public class BeProgressBar : BeControl
  {
    public IViewableProperty<double> Value { get; } = new ViewableProperty<double>();

    public override void Print(PrettyPrinter printer) => PrintLine(printer, $"Progress: {Value.Value:P0}");
  }

  /// <summary>A control shown with an indefinite progress over it while its flag is on.</summary>
  public class BeIndefiniteProgress : BeControl
  {
    public BeIndefiniteProgress(BeControl content) { Content = content; }

    public BeControl Content { get; }
    public IViewableProperty<bool> InProgress { get; } = new ViewableProperty<bool>();
    public override IEnumerable<BeControl> Children => new[] { Content };

    public override void Print(PrettyPrinter printer)
    {
      if (InProgress.Value) PrintLine(printer, "(in progress)");
      Content.Print(printer);
    }
  }

  public class BeSplitControl : BeControl
  {
    public BeSplitControl(BeControl first, BeControl second, float proportion)
    {
      First = first;
      Second = second;
      Proportion = proportion;
    }

    public BeControl First { get; }
    public BeControl Second { get; }
    public float Proportion { get; }
    public override IEnumerable<BeControl> Children => new[] { First, Second };

    public override void Print(PrettyPrinter printer)
    {
      PrintLine(printer, "Split");
      using (printer.IndentCookie())
      {
        First.Print(printer);
        Second.Print(printer);
      }
    }
  }

  public class BeBorder : BeControl
  {
    public BeBorder(BeControl content, BeShowBorders borders)
    {
      Content = content;
      Borders = borders;
    }

    public BeControl Content { get; }
    public BeShowBorders Borders { get; }
    public override IEnumerable<BeControl> Children => new[] { Content };

    public override void Print(PrettyPrinter printer) => Content.Print(printer);
  }

  /// <summary>A toolbar: its items at the left.</summary>
  public class BeToolbar : BeControl
  {
    public BeToolbar(BeGrid grid) { Grid = grid; }

    public BeGrid Grid { get; }
    public ListEvents<BeControl> LeftItems { get; } = new ListEvents<BeControl>(JetBrains.Lifetimes.Lifetime.Eternal, "LeftItems");
    public override IEnumerable<BeControl> Children => LeftItems;

    public BeToolbar AddItem(BeControl item)
    {
      LeftItems.Add(item);
      return this;
    }

    public BeToolbar AddItems(IEnumerable<BeControl> items)
    {
      foreach (var item in items) AddItem(item);
      return this;
    }

    public override void Print(PrettyPrinter printer)
    {
      PrintLine(printer, "Toolbar");
      using (printer.IndentCookie())
        foreach (var item in LeftItems) item.Print(printer);
    }
  }

  /// <summary>What a list or tree shows while it has no items.</summary>
  public sealed class BeEmptyText
  {
    public BeEmptyText(RichTextModel text, object icon, object link, object action) { Text = text; }

    /// <summary>The text, a hint under it, and what clicking them does.</summary>
    public BeEmptyText(RichTextModel text, RichTextModel hint = null, List<BeUserAction> clickActions = null)
    {
      Text = text;
      Hint = hint;
      ClickActions = clickActions ?? new List<BeUserAction>();
    }

    public RichTextModel Text { get; }
    public RichTextModel Hint { get; }
    public List<BeUserAction> ClickActions { get; }

    public override string ToString() => Text + (Hint == null ? "" : " (" + Hint + ")");
  }
}
