// The dotTrace plug-in's own controls in its Rider model, which the frontend draws: a snapshot's view (call tree, top
// methods, filters, flame graph), the flame graph, the processing of a snapshot, and the filters' buttons.
using System.Collections.Generic;
using System.Linq;
using JetBrains.Collections.Viewable;
using JetBrains.Rd.Base;
using JetBrains.Rd.Util;
using JetBrains.Rider.Model.UIAutomation;

namespace JetBrains.Rider.Model
{
  /// <summary>A snapshot's view: the call tree, with the top methods and the flame graph when they are shown.</summary>
  public class BeSnapshot : BeControl
  {
    public BeSnapshot(BeControl topMethods, BeControl callTree, BeControl filtersPanel, BeControl flameGraph)
    {
      TopMethods = topMethods;
      CallTree = callTree;
      FiltersPanel = filtersPanel;
      FlameGraph = flameGraph;
    }

    public BeControl TopMethods { get; }
    public BeControl CallTree { get; }
    public BeControl FiltersPanel { get; }
    public BeControl FlameGraph { get; }
    public IViewableProperty<bool> ShowFlameGraph { get; } = new ViewableProperty<bool>();
    public IViewableProperty<bool> ShowTopMethods { get; } = new ViewableProperty<bool>();
    public override IEnumerable<BeControl> Children => new[] { FiltersPanel, CallTree, TopMethods, FlameGraph };

    public override void Print(PrettyPrinter printer)
    {
      PrintLine(printer, "Snapshot");
      using (printer.IndentCookie())
      {
        FiltersPanel.Print(printer);
        (ShowFlameGraph.Value ? FlameGraph : CallTree).Print(printer);
        if (ShowTopMethods.Value) TopMethods.Print(printer);
      }
    }
  }

  /// <summary>A flame graph: its tree, and the action group of its context menu.</summary>
  public class BeFlameGraph : BeControl
  {
    public BeFlameGraph(string contextMenuActionGroupId) { ContextMenuActionGroupId = contextMenuActionGroupId; }

    public string ContextMenuActionGroupId { get; }
    public IViewableProperty<FlameGraphTree> Tree { get; } = new ViewableProperty<FlameGraphTree>();

    public override void Print(PrettyPrinter printer)
    {
      var tree = Tree.Value;
      PrintLine(printer, "Flame graph" + (tree == null ? " (empty)" : ""));
      if (tree == null || tree.Nodes.Count == 0) return;
      var children = tree.Nodes.Select(_ => new List<int>()).ToArray();
      foreach (var node in tree.Nodes)
        if (node.ParentOffset >= 0 && node.ParentOffset < tree.Nodes.Count) children[node.ParentOffset].Add(node.Index);
      using (printer.IndentCookie()) Print(printer, tree, children, tree.Nodes.Count - 1);
    }

    /// <summary>A node and, under it, its children from left to right.</summary>
    private static void Print(PrettyPrinter printer, FlameGraphTree tree, List<int>[] children, int node)
    {
      printer.Println(tree.Metadata[node].Name + " " + tree.Metadata[node].Payload);
      using (printer.IndentCookie())
        foreach (var child in children[node]) Print(printer, tree, children, child);
    }
  }

  /// <summary>The processing of a snapshot before it opens: its warnings, and its progress and messages.</summary>
  public class BeProcessing : BeControl
  {
    public BeProcessing(BeControl warning, BeControl content)
    {
      Warning = warning;
      Content = content;
    }

    public BeControl Warning { get; }
    public BeControl Content { get; }
    public override IEnumerable<BeControl> Children => new[] { Warning, Content };

    public override void Print(PrettyPrinter printer)
    {
      PrintLine(printer, "Processing");
      using (printer.IndentCookie())
      {
        Warning.Print(printer);
        Content.Print(printer);
      }
    }
  }

  /// <summary>What a filter's button shows: the value applied, whether one is, and whether the button is enabled.</summary>
  public sealed class AppliedValue
  {
    public AppliedValue(string text, bool isApplied, bool isEnabled)
    {
      Text = text;
      IsApplied = isApplied;
      IsEnabled = isEnabled;
    }

    public string Text { get; }
    public bool IsApplied { get; }
    public bool IsEnabled { get; }

    public override string ToString() => IsApplied ? "[" + Text + "]" : Text;
  }

  /// <summary>Where the frontend's click was: the component the popup it opens is anchored to.</summary>
  public sealed class ClickArgs
  {
    public ClickArgs(string componentAnchorId) { ComponentAnchorId = componentAnchorId; }

    public string ComponentAnchorId { get; }
  }

  /// <summary>A filter's button showing the value applied; a click opens its values (a drop-down) or toggles it.</summary>
  public class EnumFilterButton : BeControl
  {
    public EnumFilterButton(string header, bool hasDropDown)
    {
      Header = header;
      HasDropDown = hasDropDown;
    }

    public string Header { get; }
    public bool HasDropDown { get; }
    public IViewableProperty<AppliedValue> AppliedValue { get; } = new ViewableProperty<AppliedValue>();
    public ISignal<ClickArgs> OnClick { get; } = new Signal<ClickArgs>();

    public override void Print(PrettyPrinter printer) => PrintLine(printer, Header + ": " + AppliedValue.Value + (HasDropDown ? " v" : ""));
  }

  /// <summary>A button of the filters panel.</summary>
  public class FilterButton : BeControl
  {
    public FilterButton(bool isToolbarButton) { IsToolbarButton = isToolbarButton; }

    public bool IsToolbarButton { get; }
    public IViewableProperty<IconModel> Icon { get; } = new ViewableProperty<IconModel>();
    public IViewableProperty<string> Text { get; } = new ViewableProperty<string>();
    public ISignal<ClickArgs> OnClick { get; } = new Signal<ClickArgs>();

    public override void Print(PrettyPrinter printer) => PrintLine(printer, "Button: " + Text.Value);
  }
}
