// Stand-in for Rider's lists and trees as the backend builds them (BeTreeGrid, JetBrains.IDE.UI.Extensions): a row of
// controls made by the presenter for each item (a tree node's children are the elements its properties hold, shown while
// it is expanded), rows sorted by the comparer of the sort key, and the data rules of the selected rows' items.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.DataContext;
using JetBrains.Collections.Viewable;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Rd.Util;
using JetBrains.Rider.Model;
using JetBrains.Rider.Model.UIAutomation;

namespace JetBrains.Rider.Model
{
  /// <summary>The data constant of an action the frontend invokes on a Be control: the control's id and the ids of the
  /// items selected in it.</summary>
  public sealed class BeControlDataConstant : RdDataConstant
  {
    public BeControlDataConstant(string controlId, List<string> ids)
    {
      ControlId = controlId;
      Ids = ids;
    }

    public string ControlId { get; }
    public List<string> Ids { get; }
  }
}

namespace JetBrains.Rider.Model.UIAutomation
{
  public enum BeTreeSelection { Single, Multiple, SINGLE = Single }
  public enum ChildOffsetSize { S, Minimal, MINIMAL = Minimal }
  public enum OrderBy { Ascending, Descending }

  /// <summary>The column a list is sorted by, and the order.</summary>
  public sealed class SortKey
  {
    public SortKey(int column, OrderBy order)
    {
      Column = column;
      Order = order;
    }

    public int Column { get; }
    public OrderBy Order { get; }

    public override string ToString() => Column + " " + Order;

    public static readonly JetBrains.Rd.CtxReadDelegate<SortKey> Read = (ctx, reader) => new SortKey(reader.ReadInt(), (OrderBy) reader.ReadInt());
    public static readonly JetBrains.Rd.CtxWriteDelegate<SortKey> Write = (ctx, writer, value) =>
    {
      writer.Write(value.Column);
      writer.Write((int) value.Order);
    };
  }

  public sealed class BeUnitSize
  {
    public BeUnitSize(BeSizingType type, int value)
    {
      Type = type;
      Value = value;
    }

    public BeSizingType Type { get; }
    public int Value { get; }
  }

  /// <summary>The context menu of a tree, by its action group.</summary>
  public sealed class BeBackendContextMenu
  {
    public BeBackendContextMenu(string groupId) { GroupId = groupId; }

    public string GroupId { get; }
  }

  /// <summary>How a list or tree shows: its columns, selection, borders, context menu, the order of its rows.</summary>
  public sealed class TreeConfiguration
  {
    public TreeConfiguration(params (string Header, BeUnitSize Size, BeAlignment Alignment)[] columns) { Columns = columns; }

    public TreeConfiguration(BeTreeSelection selection = BeTreeSelection.Single, ChildOffsetSize childOffset = ChildOffsetSize.S, bool showRoot = false,
      BeShowBorders borders = BeShowBorders.None, bool showHeader = false, bool multiline = false, BeBackendContextMenu contextMenu = null)
    {
      Columns = new (string, BeUnitSize, BeAlignment)[0];
      ContextMenuGroupId = contextMenu?.GroupId;
    }

    public IReadOnlyList<(string Header, BeUnitSize Size, BeAlignment Alignment)> Columns { get; }
    public string ContextMenuGroupId { get; internal set; }
    public string DefaultActionId { get; internal set; }
    internal IComparer[] Comparers { get; set; }
    internal SortKey SortKey { get; set; }

    public BeTreeConfiguration GetBeTreeConfiguration() => new BeTreeConfiguration { ContextMenuGroupId = ContextMenuGroupId, DefaultActionId = DefaultActionId };
  }

  /// <summary>A row: the controls the presenter made for the item, and the rows of its children while it is expanded.</summary>
  public sealed class BeTreeRow
  {
    private readonly Dictionary<object, BeTreeRow> myChildren = new Dictionary<object, BeTreeRow>();

    internal BeTreeRow(object item, ListNodeProperties list, TreeNodeProperties tree)
    {
      Item = item;
      List = list;
      Tree = tree;
    }

    public object Item { get; }
    public ListNodeProperties List { get; }
    public TreeNodeProperties Tree { get; }
    public List<BeControl> Controls { get; } = new List<BeControl>();

    /// <summary>The rows of the children the node holds, in order.</summary>
    public IEnumerable<BeTreeRow> Children
    {
      get
      {
        if (Tree == null) return Enumerable.Empty<BeTreeRow>();
        lock (myChildren) return Tree.Children.Where(myChildren.ContainsKey).Select(item => myChildren[item]).ToList();
      }
    }

    internal void Follow(Lifetime lifetime, Func<Lifetime, object, BeTreeRow> create) =>
      Tree.Children.ForEachItem(lifetime, (childLifetime, child) =>
      {
        var row = create(childLifetime, child);
        lock (myChildren) myChildren[child] = row;
        childLifetime.OnTermination(() =>
        {
          lock (myChildren) myChildren.Remove(child);
        });
      });

    internal void Print(PrettyPrinter printer)
    {
      if (List.Selected.Value) printer.Print("(selected) ");
      if (Tree != null && Tree.Children.Count > 0 && Item != null) printer.Print(Tree.Expanded.Value ? "- " : "+ ");
      if (Controls.Count == 1) Controls[0].Print(printer);
      else
      {
        printer.Println("Row");
        using (printer.IndentCookie())
          foreach (var control in Controls) control.Print(printer);
      }
      if (Tree == null || !Tree.Expanded.Value) return;
      using (printer.IndentCookie())
        foreach (var child in Children) child.Print(printer);
    }
  }

  /// <summary>A list or tree of rows.</summary>
  public class BeTreeGrid : BeControl
  {
    private readonly List<BeTreeRow> myRows = new List<BeTreeRow>();
    private readonly TreeConfiguration myConfiguration;
    private int myLastId;

    internal BeTreeGrid(TreeConfiguration configuration, BeTreeConfiguration beConfiguration, string id)
    {
      myConfiguration = configuration;
      Configuration = beConfiguration ?? configuration?.GetBeTreeConfiguration() ?? new BeTreeConfiguration();
      ControlId.Value = string.IsNullOrEmpty(id) ? "BeTreeGrid" + GetHashCode() : id;
    }

    public BeTreeConfiguration Configuration { get; }
    public IViewableProperty<BeEmptyText> EmptyText { get; } = new ViewableProperty<BeEmptyText>();
    /// <summary>The progress shown over the rows while they are being made.</summary>
    public IViewableProperty<IndefiniteProgress> Progress { get; } = new ViewableProperty<IndefiniteProgress>();
    /// <summary>The actions the rows offer, as the frontend shows them.</summary>
    public List<ActionDescriptionModel> Actions { get; } = new List<ActionDescriptionModel>();

    /// <summary>The top rows, sorted by the configured sort key.</summary>
    public IReadOnlyList<BeTreeRow> Rows
    {
      get
      {
        List<BeTreeRow> rows;
        lock (myRows) rows = myRows.ToList();
        var comparer = myConfiguration?.Comparers?[myConfiguration.SortKey.Column];
        if (comparer == null) return rows;
        var sorted = rows.OrderBy(row => row.Item, Comparer<object>.Create(comparer.Compare)).ToList();
        if (myConfiguration.SortKey.Order == OrderBy.Descending) sorted.Reverse();
        return sorted;
      }
    }

    /// <summary>All rows, depth first.</summary>
    public IEnumerable<BeTreeRow> AllRows => Rows.SelectMany(Flatten);

    private static IEnumerable<BeTreeRow> Flatten(BeTreeRow row) => new[] { row }.Concat(row.Children.SelectMany(Flatten));

    public override IEnumerable<BeControl> Children => AllRows.SelectMany(row => row.Controls);

    internal BeTreeRow CreateRow(Lifetime lifetime, object item, bool isTree, Func<ListNodeProperties, TreeNodeProperties, List<BeControl>> present)
    {
      var row = new BeTreeRow(item, new ListNodeProperties(new Property<bool>(lifetime, "Selected", false)),
        isTree ? new TreeNodeProperties(new Property<bool>(lifetime, "Expanded", false)) : null);
      row.List.Id.Value = (++myLastId).ToString();
      row.Controls.AddRange(present(row.List, row.Tree) ?? new List<BeControl>());
      return row;
    }

    internal void AddRow(Lifetime lifetime, BeTreeRow row)
    {
      lock (myRows) myRows.Add(row);
      lifetime.OnTermination(() =>
      {
        lock (myRows) myRows.Remove(row);
      });
    }

    /// <summary>The items of the rows with the ids.</summary>
    internal IEnumerable<T> Items<T>(IEnumerable<string> ids) =>
      AllRows.Where(row => ids.Contains(row.List.Id.Value)).Select(row => row.Item).OfType<T>();

    public override void Print(PrettyPrinter printer)
    {
      var rows = Rows;
      PrintLine(printer, rows.Count == 0 && EmptyText.Value != null ? "List (" + EmptyText.Value + ")" : "List");
      using (printer.IndentCookie())
        foreach (var row in rows) row.Print(printer);
    }
  }
}

namespace JetBrains.IDE.UI.Extensions
{
  public delegate List<BeControl> PresentListLine<in T>(Lifetime lifetime, T element, ListNodeProperties properties);

  public static class BeTreeGridExtensions
  {
    /// <summary>A list of the items, a row for each, made by the presenter, kept as the items come and go.</summary>
    public static BeTreeGrid GetBeList<T>(this IReadonlyCollectionEvents<T> items, Lifetime lifetime, PresentListLine<T> present,
      TreeConfiguration configuration, string id = null)
    {
      var grid = new BeTreeGrid(configuration, null, id);
      items.ForEachItem(lifetime, (itemLifetime, item) =>
        grid.AddRow(itemLifetime, grid.CreateRow(itemLifetime, item, false, (list, tree) => present(itemLifetime, item, list))));
      return grid;
    }

    /// <summary>A tree under the root element the function gives for the property's value (made anew for each value); the
    /// presenter makes a node's row and fills its children.</summary>
    public static BeTreeGrid GetBeTree<TRoot, TNode>(this IProperty<TRoot> root, Lifetime lifetime, Func<Lifetime, TRoot, TNode> getRoot,
      Func<Lifetime, TRoot, TNode, ListNodeProperties, TreeNodeProperties, List<BeControl>> present, BeTreeConfiguration configuration, string id)
    {
      var grid = new BeTreeGrid(null, configuration, id);
      root.ForEachValue(lifetime, (rootLifetime, value) =>
      {
        var rootNode = getRoot(rootLifetime, value);
        if (rootNode == null) return;
        BeTreeRow Create(Lifetime nodeLifetime, object element)
        {
          var row = grid.CreateRow(nodeLifetime, element, true, (list, tree) => present(nodeLifetime, value, (TNode) element, list, tree));
          row.Follow(nodeLifetime, Create);
          return row;
        }
        grid.AddRow(rootLifetime, Create(rootLifetime, rootNode));
      });
      return grid;
    }

    /// <summary>The data rules of the rows selected in the tree are what the provider gives for their items.</summary>
    public static void RegisterDataRulesProvider<T>(this BeTreeGrid tree, Lifetime lifetime, BeControlsDataRuleProvider rootDataRuleProvider,
      BeTreeGridDataRuleProvider<T> provider) =>
      rootDataRuleProvider.Register(lifetime, tree.ControlId.Value, ids => provider.GetDataRules(tree.Items<T>(ids)));

    public static TreeConfiguration EnableThrottlingAndSorting<T>(this TreeConfiguration configuration, Func<Lifetime, object> createGroupingEvent,
      Comparer<T>[] comparers, SortKey sortKey)
    {
      configuration.Comparers = comparers.Cast<IComparer>().ToArray();
      configuration.SortKey = sortKey;
      return configuration;
    }

    public static TreeConfiguration WithContextMenu(this TreeConfiguration configuration, object actionGroupHost, string groupId, string defaultActionId = null)
    {
      configuration.ContextMenuGroupId = groupId;
      configuration.DefaultActionId = defaultActionId;
      return configuration;
    }

    /// <summary>The order the frontend shows the items in, by the comparer of the first key: the index of each item shown.</summary>
    public static int[] BuildViewToModelMap<T>(this IEnumerable<T> items, IEnumerable<SortKey> keys, Comparer<T>[] comparers)
    {
      var list = items.ToList();
      var key = keys?.FirstOrDefault();
      var indices = Enumerable.Range(0, list.Count).ToList();
      if (key == null) return indices.ToArray();
      indices.Sort((x, y) => comparers[key.Column].Compare(list[x], list[y]) * (key.Order == OrderBy.Descending ? -1 : 1));
      return indices.ToArray();
    }
  }

  /// <summary>Gives the data rules of the items selected in a tree.</summary>
  public abstract class BeTreeGridDataRuleProvider<T>
  {
    public abstract IEnumerable<IDataRule> GetDataRules(IEnumerable<T> nodes);
  }

  /// <summary>The data rules of the Be controls: what the providers registered for a control give for its selected ids.</summary>
  [JetBrains.Application.ShellComponent]
  public class BeControlsDataRuleProvider : JetBrains.Platform.RdFramework.Actions.Backend.IRdDataRuleProvider
  {
    private readonly Dictionary<string, Func<List<string>, IEnumerable<IDataRule>>> myProviders = new Dictionary<string, Func<List<string>, IEnumerable<IDataRule>>>();

    public void Register(Lifetime lifetime, string controlId, Func<List<string>, IEnumerable<IDataRule>> getDataRules) =>
      lifetime.Bracket(() =>
      {
        lock (myProviders) myProviders[controlId] = getDataRules;
      }, () =>
      {
        lock (myProviders) myProviders.Remove(controlId);
      });

    public IEnumerable<IDataRule> GetDataRules(RdDataConstant constant)
    {
      Func<List<string>, IEnumerable<IDataRule>> provider;
      var control = constant as BeControlDataConstant;
      lock (myProviders)
        if (control == null || !myProviders.TryGetValue(control.ControlId, out provider)) return Enumerable.Empty<IDataRule>();
      return provider(control.Ids);
    }
  }
}

namespace JetBrains.IDE.UI.Extensions.Properties
{
  /// <summary>Ids for the nodes a control shows, by which the frontend names them in data contexts.</summary>
  public class IdMap<T>
  {
    private readonly Dictionary<string, T> myNodes = new Dictionary<string, T>();
    private readonly Dictionary<T, string> myIds = new Dictionary<T, string>();
    private int myLastId;

    public string AddAndGenerateId(T node)
    {
      lock (myNodes)
      {
        if (myIds.TryGetValue(node, out var existing)) return existing;
        var id = (++myLastId).ToString();
        myNodes[id] = node;
        myIds[node] = id;
        return id;
      }
    }

    /// <summary>The node's id, while the lifetime lasts.</summary>
    public string AddNode(Lifetime lifetime, T node)
    {
      var id = AddAndGenerateId(node);
      lifetime.OnTermination(() => RemoveByNode(node));
      return id;
    }

    public bool TryGetNode(string id, out T node)
    {
      lock (myNodes) return myNodes.TryGetValue(id, out node);
    }

    public void RemoveByNode(T node)
    {
      lock (myNodes)
        if (myIds.TryGetValue(node, out var id))
        {
          myIds.Remove(node);
          myNodes.Remove(id);
        }
    }

    public void Clear()
    {
      lock (myNodes)
      {
        myNodes.Clear();
        myIds.Clear();
      }
    }
  }
}
