// Stand-in for dotTrace's call tree engine behind the snapshot viewer (JetBrains.DotTrace.Features.CallTree.*,
// .TopMethods, .Filtration, JetBrains.DotTrace.DataStructures.CallTree.*, JetBrains.Common.CallTreeStorage.Dfs,
// JetBrains.Common.Timeline.Framework.Interface.Theming, JetBrains.Common.Util.FormattedText): the call tree of a snapshot
// is built from its sampled call stacks (a node per call path, under a root per thread; a node's payload is the samples
// under it, a sample being one millisecond of the runtime's sample profiler), shown as a tree of view models (expanded,
// selected), as a static tree (the flame graph's), and as top methods (own and total time of each function); the threads
// filter picks the stacks of some threads. Colours of the timeline's theme and of percents are computed.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using JetBrains.Application.DataContext;
using JetBrains.Common.CallTreeStorage.Dfs;
using JetBrains.Common.Timeline.Framework.Interface.Theming;
using JetBrains.Common.Util;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Common.Util.FormattedText;
using JetBrains.Common.Util.Metadata;
using JetBrains.Common.Util.RemotableTree;
using JetBrains.Common.Util.TreeStructure;
using JetBrains.Common.Util.TreeStructure.DfsTraverse;
using JetBrains.Common.Util.Units;
using JetBrains.DotTrace.DataStructures.CallTree;
using JetBrains.DotTrace.DataStructures.CallTree.Backend;
using JetBrains.DotTrace.DataStructures.Other;
using JetBrains.DotTrace.DataStructures.Other.Payloads;
using JetBrains.DotTrace.Features.CallTree.StaticTree;
using JetBrains.DotTrace.Features.Remoting.Interfaces;
using JetBrains.Lifetimes;
using JetBrains.Rider.Model;

namespace JetBrains.Common.Util.FormattedText
{
  [Flags]
  public enum TextFormattingFlags { None = 0, Bold = 1, Italic = 2 }

  public sealed class TextFormatting
  {
    public TextFormatting(TextFormattingFlags flags, bool isKeyword = false, bool isSystem = false, bool isHighlighted = false)
    {
      Flags = flags;
      Keyword = isKeyword;
      System = isSystem;
      Highlighted = isHighlighted;
    }

    public TextFormattingFlags Flags { get; }
    private bool Keyword { get; }
    private bool System { get; }
    private bool Highlighted { get; }

    public bool IsKeyword() => Keyword;
    public bool IsSystem() => System;
    public bool IsHighlighted() => Highlighted;
  }

  public sealed class FormattedTextPart
  {
    public FormattedTextPart(string text, TextFormatting formatting)
    {
      Text = text;
      Formatting = formatting;
    }

    public string Text { get; }
    public TextFormatting Formatting { get; }
  }

  /// <summary>Text in parts, each with its formatting.</summary>
  public sealed class FormattedText
  {
    public FormattedText(string text, TextFormattingFlags flags = TextFormattingFlags.None) : this(new FormattedTextPart(text, new TextFormatting(flags))) { }

    public FormattedText(params FormattedTextPart[] parts) { Parts = parts; }

    public IReadOnlyList<FormattedTextPart> Parts { get; }

    public override string ToString() => string.Concat(Parts.Select(part => part.Text));
  }
}

namespace JetBrains.Common.Util.Units
{
  /// <summary>A share in percents, shown with two decimals.</summary>
  public readonly struct Percents
  {
    public Percents(double value) { Value = value; }

    public double Value { get; }

    public override string ToString() => Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
  }
}

namespace JetBrains.Common.Timeline.Framework.Interface.Theming
{
  /// <summary>A colour of the timeline's theme.</summary>
  public readonly struct ThemeColor
  {
    public ThemeColor(byte a, byte r, byte g, byte b)
    {
      A = a;
      R = r;
      G = g;
      B = b;
    }

    public byte A { get; }
    public byte R { get; }
    public byte G { get; }
    public byte B { get; }

    public RgbaColor ToRgbaColor() => new RgbaColor(R, G, B, A);
    public System.Drawing.Color ToGDIColor() => System.Drawing.Color.FromArgb(A, R, G, B);
  }

  /// <summary>A colour for the light theme and one for the dark theme.</summary>
  public sealed class DualThemeColor
  {
    public DualThemeColor(ThemeColor lightColor, ThemeColor darkColor)
    {
      LightColor = lightColor;
      DarkColor = darkColor;
    }

    public ThemeColor LightColor { get; }
    public ThemeColor DarkColor { get; }
  }

  public static class TimelineThemeColor
  {
    private static DualThemeColor Rgb(int light, int dark) =>
      new DualThemeColor(new ThemeColor(255, (byte) (light >> 16), (byte) (light >> 8), (byte) light), new ThemeColor(255, (byte) (dark >> 16), (byte) (dark >> 8), (byte) dark));

    public static readonly DualThemeColor PayloadForeground = Rgb(0x1F5EA8, 0x6A9FE0);
    public static readonly DualThemeColor OwnPayloadForeground = Rgb(0x8C5E00, 0xD9A441);
    public static readonly DualThemeColor PayloadWhenExcludedForeground = Rgb(0x9A9A9A, 0x6E6E6E);
    public static readonly DualThemeColor SystemFrameForeground = Rgb(0x808080, 0x8C8C8C);
    public static readonly DualThemeColor KeywordForeground = Rgb(0x000080, 0xCC7832);
  }
}

namespace JetBrains.DotTrace.DataStructures.CallTree.TimelinePercentToColorConverterModels
{
  /// <summary>The colour of a percent: from grey (0%) to red (100%), brighter on the dark theme.</summary>
  public static class LightColorConverter
  {
    public static ThemeColor Convert(double percent) => Scale(percent, 0x60, 0xC0);

    internal static ThemeColor Scale(double percent, int low, int high)
    {
      var share = Math.Max(0, Math.Min(1, percent / 100));
      return new ThemeColor(255, (byte) (low + (high - low) * share), (byte) (low * (1 - share)), (byte) (low * (1 - share)));
    }
  }

  public static class DarkColorConverter
  {
    public static ThemeColor Convert(double percent) => LightColorConverter.Scale(percent, 0xA0, 0xFF);
  }
}

namespace JetBrains.DotTrace.DataStructures.CallTree
{
  /// <summary>A function's name to show: short (Type.Method), and full (with the namespace and module) if it has one.</summary>
  public sealed class NamePair
  {
    public NamePair(FormattedText shortName, FormattedText fullName, object tooltip)
    {
      ShortName = shortName;
      FullName = fullName;
      Tooltip = tooltip;
    }

    public FormattedText ShortName { get; }
    public FormattedText FullName { get; }
    public bool HasFullName => FullName != null;
    public object Tooltip { get; }

    public override string ToString() => ShortName.ToString();
  }
}

namespace JetBrains.DotTrace.DataStructures.Other
{
  public enum PayloadMode { ManagedCodeHotSpot, HotSpotWithSystemFunctions }

  /// <summary>A value with its payload.</summary>
  public readonly struct WithPayload<T>
  {
    public WithPayload(T value, double payload)
    {
      Value = value;
      Payload = payload;
    }

    public T Value { get; }
    public double Payload { get; }
  }
}

namespace JetBrains.DotTrace.DataStructures.Other.Payloads
{
  public interface IFormattedPayload
  {
    string Payload { get; }
    bool HasCounts { get; }
    string Counts { get; }
  }

  public sealed class FormattedPayload : IFormattedPayload
  {
    public FormattedPayload(string payload, string tooltip, string counts = null)
    {
      Payload = payload;
      Tooltip = tooltip;
      Counts = counts;
    }

    public string Payload { get; }
    public string Tooltip { get; }
    public bool HasCounts => Counts != null;
    public string Counts { get; }

    public override string ToString() => Payload;
  }
}

namespace JetBrains.Common.Util.TreeStructure
{
  public interface ITreeNodeViewModel
  {
    bool IsExpanded { get; }
    bool IsExpandable { get; }
    bool IsSelected { get; set; }
  }

  /// <summary>A tree's structure: its root, the children of a node, and the nodes updated.</summary>
  public interface ITreeListStructureProvider<T> where T : class
  {
    T Root { get; }
    bool HasChildren(T node);
    IEnumerable<T> GetChildren(T node);
    void SetIsExpanded(T node, bool isExpanded);
    event Action<NodeUpdatedEventArgs<T>> NodeUpdated;
  }

  public static class TreeListStructureProviderEx
  {
    /// <summary>The nodes updated (no value until one is).</summary>
    public static IDataProvider<NodeUpdatedEventArgs<T>> ToUpdatedNodeProvider<T>(this ITreeListStructureProvider<T> provider) where T : class =>
      new UpdatedNodes<T>(provider);

    private sealed class UpdatedNodes<T> : IDataProvider<NodeUpdatedEventArgs<T>> where T : class
    {
      private readonly ITreeListStructureProvider<T> myProvider;

      public UpdatedNodes(ITreeListStructureProvider<T> provider) { myProvider = provider; }

      public void Subscribe(Lifetime lifetime, Action<NodeUpdatedEventArgs<T>> handler)
      {
        myProvider.NodeUpdated += handler;
        lifetime.OnTermination(() => myProvider.NodeUpdated -= handler);
      }
    }
  }
}

namespace JetBrains.Common.Util.RemotableTree
{
  /// <summary>A node changed: its children all (no child given), or one child removed or added at the index.</summary>
  public sealed class NodeUpdatedEventArgs<T>
  {
    public NodeUpdatedEventArgs(T node, T oldChild, T newChild, int index)
    {
      Node = node;
      OldChild = oldChild;
      NewChild = newChild;
      Index = index;
    }

    public T Node { get; }
    public T OldChild { get; }
    public T NewChild { get; }
    public int Index { get; }
  }
}

namespace JetBrains.Common.Util
{
  /// <summary>A value that changes, given by a provider.</summary>
  public interface IProviderContainer<out T>
  {
    IDataProvider<T> Data { get; }
  }

  /// <summary>No value.</summary>
  public struct TVoid { }

  public static class IndexPathEx
  {
    /// <summary>The index, then its parent's and so on while the function gives one.</summary>
    public static IEnumerable<int> GetPathToRoot(this int index, Func<int, int?> parent)
    {
      for (int? current = index; current != null; current = parent(current.Value)) yield return current.Value;
    }

    /// <summary>Puts the item at the index, growing the list with default items if it is shorter.</summary>
    public static void AddAndResize<T>(this List<T> list, int index, T item)
    {
      while (list.Count <= index) list.Add(default);
      list[index] = item;
    }
  }
}

namespace JetBrains.Common.Util.Metadata
{
  public static class FunctionUIDmEx
  {
    /// <summary>A native function cannot be scoped to or merged.</summary>
    public static bool ScopeAndMergeDisabled(this FunctionUIDm fuid) => fuid.IsNative;
  }
}

namespace JetBrains.Common.Util.TreeStructure.DfsTraverse
{
  /// <summary>Walks a tree depth first, from the root the provider gives, through the children the other provider gives.</summary>
  public sealed class TreeDfsTraverse<T>
  {
    private readonly Func<T> myRootProvider;
    private readonly Func<T, IEnumerable<T>> myChildrenProvider;

    public TreeDfsTraverse(Func<T> rootProvider, Func<T, IEnumerable<T>> childrenProvider)
    {
      myRootProvider = rootProvider;
      myChildrenProvider = childrenProvider;
    }

    /// <summary>Tells the emitter each node, its parent, and the last node of its subtree, in pre-order.</summary>
    public void Traverse(IDfsNodeEmitter<T> emitter, IExecutionController controller)
    {
      var stack = new Stack<(T Node, int Parent)>();
      stack.Push((myRootProvider(), -1));
      var order = 0;
      while (stack.Count > 0)
      {
        if (controller.IsInterrupted) return;
        var (node, parent) = stack.Pop();
        var index = order++;
        emitter.Visit(node, index, parent);
        foreach (var child in myChildrenProvider(node).Reverse()) stack.Push((child, index));
      }
      emitter.Finish();
    }
  }

  public interface IDfsNodeEmitter<in T>
  {
    /// <summary>A node, in pre-order, by its index in that order and its parent's.</summary>
    void Visit(T node, int index, int parent);
    void Finish();
  }
}

namespace JetBrains.Common.CallTreeStorage.Dfs
{
  using JetBrains.Common.Util.TreeStructure.DfsTraverse;

  /// <summary>What is skipped of a node (nothing here), with its key.</summary>
  public struct RawNodeSkipContext<TKey> { }

  /// <summary>A node as emitted in post order: the index of its parent and of the first node of its subtree.</summary>
  public sealed class DfsNode<TIndex, TKey>
  {
    public DfsNode(int parentOffset, int leftOffset, TKey key)
    {
      ParentOffset = parentOffset;
      LeftOffset = leftOffset;
      Key = key;
    }

    public int ParentOffset { get; }
    public int LeftOffset { get; }
    public TKey Key { get; }
  }

  public interface IEmittedDfsNodeConsumer<TIndex, TKey, TNode>
  {
    void StartNodeProcessing(TNode oldIndex, int newIndex, int leftIndex, TKey key);
    void EndNodeProcessing(TNode oldNode, int newIndex, DfsNode<TIndex, TKey> node);
    void OnFinish(uint nodesCount);
  }

  /// <summary>Numbers the nodes of a traversal in post order (children before their parent, the root last) and tells the
  /// consumer each node with its parent's number (the root's is the one given) and the first number of its subtree.</summary>
  public sealed class PostOrderDfsNodeEmitter<TContext, TIndex, TKey, TNode> : IDfsNodeEmitter<TNode>
  {
    private readonly IEmittedDfsNodeConsumer<TIndex, TKey, TNode> myConsumer;
    private readonly int myRootParent;
    private readonly List<(TNode Node, int Parent)> myNodes = new List<(TNode, int)>();

    public PostOrderDfsNodeEmitter(IEmittedDfsNodeConsumer<TIndex, TKey, TNode> consumer, int rootParent)
    {
      myConsumer = consumer;
      myRootParent = rootParent;
    }

    public void Visit(TNode node, int index, int parent) => myNodes.Add((node, parent));

    public void Finish()
    {
      var count = myNodes.Count;
      var children = Enumerable.Range(0, count).Select(_ => new List<int>()).ToList();
      for (var i = 1; i < count; i++) children[myNodes[i].Parent].Add(i);
      var post = new int[count];
      var left = new int[count];
      var next = 0;
      // post-order numbers: a node's subtree takes the numbers from its first descendant's to its own
      var stack = new Stack<(int Node, bool Done)>();
      if (count > 0) stack.Push((0, false));
      while (stack.Count > 0)
      {
        var (node, done) = stack.Pop();
        if (done)
        {
          post[node] = next++;
          continue;
        }
        left[node] = next;
        stack.Push((node, true));
        for (var i = children[node].Count - 1; i >= 0; i--) stack.Push((children[node][i], false));
      }
      foreach (var pre in Enumerable.Range(0, count).OrderBy(i => post[i]))
      {
        myConsumer.StartNodeProcessing(myNodes[pre].Node, post[pre], left[pre], default);
        var parent = pre == 0 ? myRootParent : post[myNodes[pre].Parent];
        myConsumer.EndNodeProcessing(myNodes[pre].Node, post[pre], new DfsNode<TIndex, TKey>(parent, left[pre], default));
      }
      myConsumer.OnFinish((uint) count);
    }
  }
}

namespace JetBrains.DotTrace.DataStructures.CallTree.Backend
{
  using JetBrains.Common.Util.TreeStructure;

  /// <summary>A call path: the keys of its nodes from a root (the thread's id, then the functions' ids).</summary>
  public sealed class CallTreePath
  {
    public CallTreePath(IReadOnlyList<int> keys) { Keys = keys; }

    public IReadOnlyList<int> Keys { get; }

    public override string ToString() => string.Join("/", Keys);
  }

  /// <summary>What the call tree's actions ask of the selected node and its tree.</summary>
  public interface ICallTreeFacade
  {
    bool IsPrefixNodeSelected { get; }
    bool HasSelectedNode { get; }
    CallTreePath GetPathToAsyncParent();
    bool ScopeAndMergeDisabled(FunctionUIDm fuid);
    CallTreePath GetSelectedNodePath();
    bool IsLogicalRoot(CallTreePath selectedPrefix);
    string GetSelectedSubtreeClipboardData();
  }

  public interface ICallTreeNodeViewModel : ITreeNodeViewModel
  {
    FunctionUIDm Fuid { get; }
    bool IsSystemFolded { get; set; }
    bool IsRecursiveFolded { get; set; }
    bool IsSystem { get; }
    bool IsStrokeOut { get; }
    bool IsSystemFoldable { get; }
    bool IsRecursiveFoldable { get; }
    bool ShowExcludedPayload { get; }
    string ExcludedPayload { get; }
    Percents Percents { get; }
    NamePair NamePair { get; }
    IFormattedPayload FormattedPayload { get; }
    bool IsPrefixNode { get; }
  }

  public interface ICallTree : ICallTreeFacade
  {
    ITreeListStructureProvider<ICallTreeNodeViewModel> StructureProvider { get; }
    IDataProvider<ICallTreeNodeViewModel> SelectedNode { get; }
    CallTreePath RootPrefix { get; }
    bool IsBacktrace { get; }
  }

  /// <summary>Folds a node's system calls or recursion (the call tree folds none here).</summary>
  public sealed class NodeFoldingModifier : IFocusNextImportantCallProvider
  {
    public static NodeFoldingModifier ForNode(ICallTreeNodeViewModel node) =>
      node.IsSystemFoldable || node.IsRecursiveFoldable ? new NodeFoldingModifier() : null;
  }

  public interface IFocusNextImportantCallProvider { }

  public static class FocusNextImportantCallDataConstants
  {
    public static readonly DataConstant<IFocusNextImportantCallProvider> Instance = new DataConstant<IFocusNextImportantCallProvider>("FocusNextImportantCall");
  }

  public static class CallTreeDataConstants
  {
    public static readonly DataConstant<ICallTreeFacade> CallTreeModelFacade = new DataConstant<ICallTreeFacade>("CallTreeModelFacade");
    public static readonly DataConstant<CallTreePath> CallTreePathForMerging = new DataConstant<CallTreePath>("CallTreePathForMerging");
    public static readonly DataConstant<bool> IsBacktrace = new DataConstant<bool>("IsBacktrace");
    public static readonly DataConstant<bool> TopMethodsCalculatedForSelection = new DataConstant<bool>("TopMethodsCalculatedForSelection");
    public static readonly DataConstant<FunctionUIDm?> SelectedFuid = new DataConstant<FunctionUIDm?>("SelectedFuid");
    public static readonly DataConstant<NodeFoldingModifier> SelectedNodeFoldingModifier = new DataConstant<NodeFoldingModifier>("SelectedNodeFoldingModifier");
    public static readonly DataConstant<NamePair> SelectedMethodName = new DataConstant<NamePair>("SelectedMethodName");
    public static readonly DataConstant<ICallTreeNodeViewModel> TreeSelectedNode = new DataConstant<ICallTreeNodeViewModel>("TreeSelectedNode");
    public static readonly DataConstant<bool> IsPrefixNode = new DataConstant<bool>("IsPrefixNode");
    public static readonly DataConstant<PayloadMode> HotspotMode = new DataConstant<PayloadMode>("HotspotMode");
  }
}

namespace JetBrains.DotTrace.Features.CallTree.StaticTree
{
  using JetBrains.DotTrace.DataStructures.CallTree.Backend;

  public interface IStaticTreeNode : INotifyPropertyChanged
  {
    ulong RawPayload { get; }
    FormattedText NodeName { get; }
    IFormattedPayload FormattedPayload { get; }
    bool? IsSystem { get; }
  }

  /// <summary>A call tree read whole: its roots, the children of a node, the path of a node.</summary>
  public interface IStaticTree
  {
    IEnumerable<IStaticTreeNode> GetRoots(IExecutionController controller);
    IEnumerable<IStaticTreeNode> GetChildren(IStaticTreeNode node, IExecutionController controller);
    CallTreePath GetPathToRoots(IStaticTreeNode node);
    bool IsLogicalRoot(CallTreePath path);
    event Action<object> TreeUpdate;
  }
}

namespace JetBrains.DotTrace.Features.Filtration.InstantiatedFilters
{
  using JetBrains.Common.Timeline.EventLog.Interface;
  using JetBrains.DotTrace.Features.CallTree.StaticTree;
  using CallNode = JetBrains.DotTrace.Features.Remoting.Interfaces.CallNode;

  /// <summary>The filters applied to the snapshot: the threads whose stacks are kept (all while none is picked).</summary>
  public sealed class InstantiatedFilters
  {
    internal InstantiatedFilters(bool isPerformanceSnapshot, IReadOnlyDictionary<int, long> threads, IReadOnlyCollection<int> nativeThreads,
      Func<Comparison<WithPayload<ThreadId>>> threadsOrder, Func<bool> showNativeThreads)
    {
      IsPerformanceSnapshot = isPerformanceSnapshot;
      Threads = threads;
      NativeThreads = nativeThreads;
      ThreadsOrder = threadsOrder;
      ShowNativeThreads = showNativeThreads;
    }

    public bool IsPerformanceSnapshot { get; }
    /// <summary>The snapshot's threads, with the samples of each.</summary>
    public IReadOnlyDictionary<int, long> Threads { get; }
    /// <summary>The threads that run native code only.</summary>
    internal IReadOnlyCollection<int> NativeThreads { get; }
    /// <summary>The order of the threads (a timeline's, by its channels), if the snapshot's view gives one.</summary>
    internal Func<Comparison<WithPayload<ThreadId>>> ThreadsOrder { get; }
    /// <summary>Whether the native threads show (a timeline's initial visibility).</summary>
    internal Func<bool> ShowNativeThreads { get; }
    public IDataController<IReadOnlyCollection<int>> SelectedThreads { get; } = DataProviders.Create<IReadOnlyCollection<int>>(new int[0]);
    /// <summary>The call tree's node selected: the call tree filter, whose subtree the top methods following it are of.</summary>
    internal IDataController<CallNode> CallTreeNode { get; } = DataProviders.Create<CallNode>(null);
  }

  /// <summary>The call tree of the stacks the filters keep, as the flame graph reads it.</summary>
  public sealed class InstantiatedCallTreeFilter
  {
    internal InstantiatedCallTreeFilter(IDataProvider<IStaticTree> icicleTree) { IcicleTree = icicleTree; }

    public IDataProvider<IStaticTree> IcicleTree { get; }
  }
}

namespace JetBrains.DotTrace.Features.Remoting.Interfaces
{
  using JetBrains.DotTrace.DataStructures.CallTree.Backend;
  using JetBrains.Common.Util.TreeStructure;

  /// <summary>A node of the call tree: a thread (a root) or a call path; its payload is the samples under it, its own
  /// payload those it is the leaf of.</summary>
  internal sealed class CallNode : IStaticTreeNode
  {
    private readonly Dictionary<int, CallNode> myChildren = new Dictionary<int, CallNode>();

    public CallNode(CallNode parent, int key, FunctionUIDm? fuid, string name, bool isSystem)
    {
      Parent = parent;
      Key = key;
      Fuid = fuid;
      Name = name;
      System = isSystem;
    }

    public CallNode Parent { get; }
    public int Key { get; }
    public FunctionUIDm? Fuid { get; }
    public string Name { get; }
    public bool System { get; }
    public long Total { get; set; }
    public long Own { get; set; }
    public List<CallNode> Children => myChildren.Values.OrderByDescending(child => child.Total).ThenBy(child => child.Key).ToList();

    public CallNode Child(int key, Func<CallNode> create) => myChildren.TryGetValue(key, out var child) ? child : myChildren[key] = create();

    public event PropertyChangedEventHandler PropertyChanged;
    public ulong RawPayload => (ulong) Total;
    public FormattedText NodeName => Fuid == null ? new FormattedText(Name) : CallTreeNames.Short(Name);
    public IFormattedPayload FormattedPayload => new FormattedPayload(CallTreeNames.Ms(Total), Total + " samples");
    public bool? IsSystem => System;

    public CallTreePath Path
    {
      get
      {
        var keys = new List<int>();
        for (var node = this; node != null; node = node.Parent) keys.Insert(0, node.Key);
        return new CallTreePath(keys);
      }
    }
  }

  internal static class CallTreeNames
  {
    public static string Ms(long samples) => samples.ToString("N0", global::System.Globalization.CultureInfo.InvariantCulture) + " ms";

    /// <summary>"Type.Method" of a frame "Module!Ns.Type.Method(args)"; a native frame is its module.</summary>
    public static FormattedText Short(string frame)
    {
      var (_, type, member) = Split(frame);
      return new FormattedText(new FormattedTextPart(type.Length > 0 ? type + "." : "", new TextFormatting(TextFormattingFlags.None)),
        new FormattedTextPart(member, new TextFormatting(TextFormattingFlags.Bold)));
    }

    /// <summary>The namespace and module of a frame, if it has them.</summary>
    public static FormattedText Full(string frame)
    {
      if (!frame.Contains("!")) return null;
      var (ns, _, _) = Split(frame);
      return new FormattedText(new FormattedTextPart(ns.Length > 0 ? ns + " " : "", new TextFormatting(TextFormattingFlags.None)),
        new FormattedTextPart(frame.Substring(0, frame.IndexOf('!')), new TextFormatting(TextFormattingFlags.Italic)));
    }

    /// <summary>The namespace, type (with its generic arguments) and member of a frame's method.</summary>
    private static (string Namespace, string Type, string Member) Split(string frame)
    {
      var name = (frame.Contains("!") ? frame.Substring(frame.IndexOf('!') + 1) : frame).Split('(')[0];
      var dot = JetBrains.Common.Util.Metadata.Navigation.CallTreeNavigationInfo.MemberDot(name);
      var type = dot < 0 ? "" : name.Substring(0, dot);
      var typeDot = -1;
      for (int i = 0, depth = 0; i < type.Length; i++)
        if (type[i] == '[') depth++;
        else if (type[i] == ']') depth--;
        else if (type[i] == '.' && depth == 0) typeDot = i;
      return (typeDot < 0 ? "" : type.Substring(0, typeDot), type.Substring(typeDot + 1), name.Substring(dot + 1));
    }
  }

  /// <summary>The call tree of the stacks of the threads picked (all threads when none is).</summary>
  internal sealed class StaticCallTree : IStaticTree
  {
    public StaticCallTree(SnapshotFunctions functions, IReadOnlyCollection<int> threads)
    {
      var roots = new Dictionary<int, CallNode>();
      foreach (var stack in functions.Stacks.Where(stack => threads.Count == 0 || threads.Contains(stack.Thread)))
      {
        var node = roots.TryGetValue(stack.Thread, out var root) ? root : roots[stack.Thread] = new CallNode(null, stack.Thread, null, "Thread #" + stack.Thread, false);
        node.Total += stack.Samples;
        foreach (var frame in stack.Frames)
        {
          var parent = node;
          node = parent.Child(frame, () => new CallNode(parent, frame, functions.Fuid(frame), functions.Frames[frame], functions.IsSystem(frame)));
          node.Total += stack.Samples;
        }
        node.Own += stack.Samples;
      }
      Roots = roots.Values.OrderByDescending(root => root.Total).ThenBy(root => root.Key).ToList();
      Total = Roots.Sum(root => root.Total);
    }

    public IReadOnlyList<CallNode> Roots { get; }
    public long Total { get; }

    public IEnumerable<IStaticTreeNode> GetRoots(IExecutionController controller) => Roots;
    public IEnumerable<IStaticTreeNode> GetChildren(IStaticTreeNode node, IExecutionController controller) => ((CallNode) node).Children;
    public CallTreePath GetPathToRoots(IStaticTreeNode node) => ((CallNode) node).Path;
    public bool IsLogicalRoot(CallTreePath path) => path.Keys.Count == 1;
    public event Action<object> TreeUpdate { add { } remove { } }
  }

  /// <summary>The call tree as the viewer shows it: a root over the threads, each node expanded or not, one selected.</summary>
  internal sealed class CallTreeViewModel : ICallTree, ITreeListStructureProvider<ICallTreeNodeViewModel>
  {
    private readonly StaticCallTree myTree;
    private readonly IDataController<CallNode> myFilter;
    private readonly Dictionary<CallNode, NodeViewModel> myNodes = new Dictionary<CallNode, NodeViewModel>();
    private readonly IDataController<ICallTreeNodeViewModel> mySelectedNode = DataProviders.Create<ICallTreeNodeViewModel>(null);

    /// <param name="filter">the call tree filter, which the node selected sets</param>
    public CallTreeViewModel(StaticCallTree tree, IDataController<CallNode> filter)
    {
      myTree = tree;
      myFilter = filter;
      Root = new NodeViewModel(this, null) { Expanded = true };
      Select(Root);
    }

    public NodeViewModel Root { get; }
    ICallTreeNodeViewModel ITreeListStructureProvider<ICallTreeNodeViewModel>.Root => Root;
    public ITreeListStructureProvider<ICallTreeNodeViewModel> StructureProvider => this;
    public IDataProvider<ICallTreeNodeViewModel> SelectedNode => mySelectedNode;
    public CallTreePath RootPrefix { get; } = new CallTreePath(new int[0]);
    public bool IsBacktrace => false;
    public long Total => myTree.Total;
    public event Action<NodeUpdatedEventArgs<ICallTreeNodeViewModel>> NodeUpdated;

    public bool HasChildren(ICallTreeNodeViewModel node) => Children((NodeViewModel) node).Any();
    public IEnumerable<ICallTreeNodeViewModel> GetChildren(ICallTreeNodeViewModel node) => Children((NodeViewModel) node);

    private IEnumerable<NodeViewModel> Children(NodeViewModel node) =>
      (node.Node == null ? myTree.Roots : node.Node.Children).Select(child => myNodes.TryGetValue(child, out var model) ? model : myNodes[child] = new NodeViewModel(this, child));

    public void SetIsExpanded(ICallTreeNodeViewModel node, bool isExpanded)
    {
      var model = (NodeViewModel) node;
      if (model.Expanded == isExpanded) return;
      model.Expanded = isExpanded;
      NodeUpdated?.Invoke(new NodeUpdatedEventArgs<ICallTreeNodeViewModel>(model, null, null, -1));
    }

    internal void Select(NodeViewModel node)
    {
      mySelectedNode.Value = node;
      myFilter.Value = node.Node;
    }

    public bool IsPrefixNodeSelected => false;
    public bool HasSelectedNode => mySelectedNode.Value != null;
    public CallTreePath GetPathToAsyncParent() => throw new NotSupportedException("The snapshot has no async calls");
    public bool ScopeAndMergeDisabled(FunctionUIDm fuid) => fuid.ScopeAndMergeDisabled();
    public CallTreePath GetSelectedNodePath() => ((NodeViewModel) mySelectedNode.Value)?.Node?.Path;
    public bool IsLogicalRoot(CallTreePath selectedPrefix) => myTree.IsLogicalRoot(selectedPrefix);

    public string GetSelectedSubtreeClipboardData()
    {
      var selected = ((NodeViewModel) mySelectedNode.Value)?.Node;
      var lines = new List<string>();
      for (var node = selected; node != null; node = node.Parent) lines.Add(node.FormattedPayload + " " + node.Name);
      return string.Join(Environment.NewLine, lines);
    }
  }

  internal sealed class NodeViewModel : ICallTreeNodeViewModel
  {
    private readonly CallTreeViewModel myTree;
    private bool mySelected;

    public NodeViewModel(CallTreeViewModel tree, CallNode node)
    {
      myTree = tree;
      Node = node;
    }

    /// <summary>The call tree's node; null for the root over the threads.</summary>
    public CallNode Node { get; }
    public bool Expanded { get; set; }
    private long Total => Node?.Total ?? myTree.Total;

    public FunctionUIDm Fuid => Node?.Fuid ?? default;
    public bool IsExpanded => Expanded;
    public bool IsExpandable => myTree.HasChildren(this);

    public bool IsSelected
    {
      get => mySelected;
      set
      {
        mySelected = value;
        if (value) myTree.Select(this);
      }
    }

    public bool IsSystemFolded { get; set; }
    public bool IsRecursiveFolded { get; set; }
    public bool IsSystem => Node?.System ?? false;
    public bool IsStrokeOut => false;
    public bool IsSystemFoldable => false;
    public bool IsRecursiveFoldable => false;
    public bool ShowExcludedPayload => false;
    public string ExcludedPayload => null;
    public Percents Percents => new Percents(myTree.Total == 0 ? 0 : Math.Round(100.0 * Total / myTree.Total, 2));

    public NamePair NamePair => Node == null
      ? new NamePair(new FormattedText("All threads"), null, null)
      : new NamePair(Node.NodeName, Node.Fuid == null ? null : CallTreeNames.Full(Node.Name), Node.Name);

    public IFormattedPayload FormattedPayload => new FormattedPayload(CallTreeNames.Ms(Total), Total + " samples");
    public bool IsPrefixNode => false;

    public override string ToString() => NamePair.ToString();
  }
}

namespace JetBrains.DotTrace.Features.Remoting.Interfaces
{
  using JetBrains.Application.Components;
  using JetBrains.Common.Timeline.EventLog.Interface;
  using JetBrains.Common.Util.Remoting;
  using JetBrains.DotTrace.DataStructures.CallTree.Backend;
  using JetBrains.DotTrace.DataStructures.Filters;
  using JetBrains.DotTrace.Features.Filtration;
  using JetBrains.DotTrace.Features.Filtration.InstantiatedFilters;
  using JetBrains.DotTrace.Features.Metadata;
  using JetBrains.DotTrace.Features.SnapshotComponents.Local.Common.CallTree;
  using JetBrains.DotTrace.Features.SnapshotComponents.Local.Common.Filters;
  using JetBrains.DotTrace.Features.SnapshotComponents.Local.Timeline.Model;
  using JetBrains.DotTrace.Features.SnapshotSelector.Selectors.DalAdapters;
  using JetBrains.DotTrace.Features.TopMethods;

  /// <summary>The call tree engine's parts in the container of an opened snapshot: the filters, the call tree (view models
  /// and static tree) of the stacks they keep, the call tree's panel, the top methods, and what the filters panel shows.</summary>
  internal static class CallTreeEngine
  {
    public static void Register(ComponentContainer container, Lifetime lifetime, SnapshotFunctions functions, bool isPerformanceSnapshot)
    {
      var byThread = functions.Stacks.GroupBy(stack => stack.Thread).ToList();
      var filters = new InstantiatedFilters(isPerformanceSnapshot, byThread.ToDictionary(thread => thread.Key, thread => thread.Sum(stack => (long) stack.Samples)),
        byThread.Where(thread => thread.All(stack => stack.Frames.All(frame => !functions.Frames[frame].Contains("!")))).Select(thread => thread.Key).ToList(),
        () => container.TryGetComponent<ITimelineChannelsModel>()?.ComparisonProvider.GetValue(),
        () => container.TryGetComponent<DefaultInitialThreadsVisibility>()?.ShowNativeThreads.GetValue() ?? true);
      container.Register(new DataContainer<InstantiatedFilters>(filters));
      container.Register(new DataContainer<InstantiatedCallTreeFilter>(new InstantiatedCallTreeFilter(
        filters.SelectedThreads.Transform(threads => (IStaticTree) new StaticCallTree(functions, threads)))));
      container.Register(new ProviderContainer<ICallTree>(filters.SelectedThreads.Transform(threads => (ICallTree) new CallTreeViewModel(new StaticCallTree(functions, threads), filters.CallTreeNode))));
      container.Register(new CallTreePanelModel());
      container.Register(new TopMethodsModel(lifetime, functions, filters.SelectedThreads, filters.CallTreeNode));
      container.Register(new ClearFiltersModelBuilder(filters));
      container.Register(new DataContainer<IRemotablePair<DataPipeLifetime>>(new RemotablePair<DataPipeLifetime>(lifetime.CreateDataPipeLifetime())));
      container.Register(new MethodPrinter(functions));
      container.Register(new MetadataReaderCache(functions));
      container.Register(new DataContainer<RawPayloadPresenter>(new RawPayloadPresenter()));
      container.Register(new DataContainer<FilterPresentationMode>(FilterPresentationMode.Default));
    }

    private sealed class DataContainer<T> : IDataContainer<T>
    {
      public DataContainer(T data) { Data = data; }

      public T Data { get; }
    }

    private sealed class ProviderContainer<T> : IProviderContainer<T>
    {
      public ProviderContainer(IDataProvider<T> data) { Data = data; }

      public IDataProvider<T> Data { get; }
    }

    private sealed class RemotablePair<T> : IRemotablePair<T>
    {
      public RemotablePair(T value) { Value = value; }

      public T Value { get; }
    }

    private sealed class MethodPrinter : IMethodPrinter
    {
      private readonly SnapshotFunctions myFunctions;

      public MethodPrinter(SnapshotFunctions functions) { myFunctions = functions; }

      public string Print(FunctionUIDm fuid) => myFunctions.Frames[fuid.Id];
    }

    private sealed class MetadataReaderCache : ICacheProviderContainer<IAccessor<IMetadataReaderMerged>>, IAccessor<IMetadataReaderMerged>, IMetadataReaderMerged
    {
      public MetadataReaderCache(SnapshotFunctions functions)
      {
        Modules = functions.Frames.Where(frame => frame.Contains("!")).Select(frame => frame.Split('!')[0]).Distinct().ToList();
      }

      public IAccessor<IMetadataReaderMerged> Data => this;
      public IMetadataReaderMerged Get(Lifetime lifetime) => this;
      public IReadOnlyList<string> Modules { get; }
    }
  }
}
