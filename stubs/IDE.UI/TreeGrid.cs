// Stand-in for Rider's tree grid (JetBrains.Rider.Model.UIAutomation.BeTreeGrid) as the backend fills it: rows of cells
// under columns, the text shown when there are none, a progress bar while the rows are being made, the actions its rows
// offer, and the data rules that make an action's data context from the rows selected; and a text box's completion.
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.DataContext;
using JetBrains.Collections.Viewable;
using JetBrains.Core;
using JetBrains.Rd.Util;

namespace JetBrains.Rider.Model.UIAutomation
{
  public class BeTreeGrid : BeControl
  {
    private Func<IEnumerable<object>, IEnumerable<IDataRule>> myDataRules = _ => Enumerable.Empty<IDataRule>();

    public BeTreeGrid(params string[] columns) { Columns = columns; }

    public IReadOnlyList<string> Columns { get; }
    /// <summary>The rows: the node each shows, and its cells.</summary>
    public List<(object Node, BeControl[] Cells)> Rows { get; } = new List<(object, BeControl[])>();
    public IViewableProperty<IndefiniteProgress> Progress { get; } = new ViewableProperty<IndefiniteProgress>();
    public IViewableProperty<BeEmptyText> EmptyText { get; } = new ViewableProperty<BeEmptyText>();
    /// <summary>The actions the rows offer, as the frontend shows them.</summary>
    public List<ActionDescriptionModel> Actions { get; } = new List<ActionDescriptionModel>();

    public void SetDataRules<T>(JetBrains.IDE.UI.Extensions.BeTreeGridDataRuleProvider<T> provider) =>
      myDataRules = nodes => provider.GetDataRules(nodes.Cast<T>());

    /// <summary>The data context of an action the frontend invokes on the rows: the data that the rules make of them.</summary>
    public DataContext CreateDataContext(JetBrains.Application.Components.ComponentContainer container, params int[] rows)
    {
      var context = new DataContext(container);
      foreach (var rule in myDataRules(rows.Select(row => Rows[row].Node))) rule.Apply(context);
      return context;
    }

    public override void Print(PrettyPrinter printer)
    {
      PrintLine(printer, "TreeGrid (" + string.Join(" | ", Columns) + ")" + (Progress.Value?.InProgress.Value == true ? " (in progress)" : ""));
      using (printer.IndentCookie())
      {
        if (Rows.Count == 0) EmptyText.Value?.Print(printer);
        foreach (var (_, cells) in Rows)
        {
          var line = new SingleLinePrettyPrinter();
          foreach (var cell in cells) cell.Print(line);
          printer.Println(line.ToString().Trim());
        }
      }
    }
  }

  public sealed class IndefiniteProgress
  {
    public IViewableProperty<bool> InProgress { get; } = new ViewableProperty<bool>();
  }

  /// <summary>What a list shows while it is empty: a text, a hint, and what clicking them does.</summary>
  public class BeEmptyText : BeControl
  {
    public BeEmptyText(RichTextModel text, RichTextModel hint = null, List<BeUserAction> clickActions = null)
    {
      Text = text;
      Hint = hint;
      ClickActions = clickActions ?? new List<BeUserAction>();
    }

    public RichTextModel Text { get; }
    public RichTextModel Hint { get; }
    public List<BeUserAction> ClickActions { get; }

    public override void Print(PrettyPrinter printer) => PrintLine(printer, "Empty: " + Text + (Hint == null ? "" : " (" + Hint + ")"));
  }

  /// <summary>Something the user clicks; the frontend fires Click.</summary>
  public class BeUserAction
  {
    public ISignal<Unit> Click { get; } = new Signal<Unit>();
  }

  public class BeHyperLink : BeControl
  {
    public BeHyperLink(string text) { Text = text; }

    public string Text { get; }
    public ISignal<Unit> Click { get; } = new Signal<Unit>();

    public override void Print(PrettyPrinter printer) => PrintLine(printer, "Link: " + Text);
  }
}

namespace JetBrains.Rider.Model
{
  /// <summary>An action as the frontend shows it: its id, text, shortcut and icon.</summary>
  public sealed class ActionDescriptionModel
  {
    public ActionDescriptionModel(string id, string text, string shortcut, IconModel icon)
    {
      Id = id;
      Text = text;
      Shortcut = shortcut;
      Icon = icon;
    }

    public string Id { get; }
    public string Text { get; }
    public string Shortcut { get; }
    public IconModel Icon { get; }

    public override string ToString() => Text + (string.IsNullOrEmpty(Shortcut) ? "" : " (" + Shortcut + ")");
  }

  /// <summary>The variants a text box offers for the text typed.</summary>
  public sealed class AutoCompleteSource
  {
    private readonly Func<string, IEnumerable<string>> myVariants;

    public AutoCompleteSource(Func<string, IEnumerable<string>> variants) { myVariants = variants; }

    public IEnumerable<string> GetVariants(string text) => myVariants(text);
  }
}

namespace JetBrains.IDE.UI.Extensions
{
  /// <summary>Makes the data rules of a tree grid's selected nodes.</summary>
  public abstract class BeTreeGridDataRuleProvider<T>
  {
    public abstract IEnumerable<IDataRule> GetDataRules(IEnumerable<T> nodes);
  }
}
