// Stand-in for dotTrace's top methods (JetBrains.DotTrace.Features.TopMethods): the functions of the call tree's stacks
// by their own time (the samples they are the leaf of; with system functions hidden, a system function's own time goes
// to the user function that called it) or their total time (the samples they are on), searched by name; and the call
// tree's panel model (JetBrains.DotTrace.Features.SnapshotComponents.Local.Common.CallTree).
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Common.Util;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Common.Util.Metadata;
using JetBrains.Common.Util.Units;
using JetBrains.DotTrace.DataStructures.CallTree;
using JetBrains.DotTrace.DataStructures.CallTree.Backend;
using JetBrains.DotTrace.Features.Remoting.Interfaces;
using JetBrains.Lifetimes;

namespace JetBrains.DotTrace.Features.TopMethods
{
  public sealed class MethodsListItemModel
  {
    internal MethodsListItemModel(FunctionUIDm fuid, NamePair namePair, bool isSystem, Percents percents, long own, long total)
    {
      Fuid = fuid;
      NamePair = namePair;
      IsSystem = isSystem;
      Percents = percents;
      Own = own;
      Total = total;
    }

    public FunctionUIDm Fuid { get; }
    public NamePair NamePair { get; }
    public bool IsSystem { get; }
    public Percents Percents { get; }
    internal long Own { get; }
    internal long Total { get; }
    public string OwnPayloadFormatted => CallTreeNames.Ms(Own);
    public string TotalPayloadFormatted => CallTreeNames.Ms(Total);
    public string OwnPayloadTooltip => "Own time: " + Own + " samples";
    public string TotalPayloadTooltip => "Total time: " + Total + " samples";

    public override string ToString() => NamePair + " " + Percents + "%";
  }

  public sealed class MethodsListModel
  {
    internal MethodsListModel(IReadOnlyList<MethodsListItemModel> items) { Items = items; }

    public IReadOnlyList<MethodsListItemModel> Items { get; }
    public string PayloadTypeText => "time";
  }

  public sealed class ProgressModel
  {
    public IDataProvider<bool> DeferredInProgress { get; } = DataProviders.False;
  }

  public interface ITopMethodsModel
  {
    IDataController<bool> IsActive { get; }
    IDataController<bool> FollowCallTree { get; }
    IDataController<bool> SortByTotal { get; }
    IDataController<string> Search { get; }
    IDataProvider<string> RootMethodName { get; }
    IDataProvider<string> NoItemsText { get; }
    ProgressModel ProgressModel { get; }
    IDataProvider<MethodsListModel> MethodsListModel { get; }
    IDataProvider<bool> HideSystemFunctionsButtonState { get; }
    Action<bool> HideSystemFunctionsButtonCallback { get; }
    IDataController<bool> AreCalculatedForSelection { get; }
    IDataController<bool> AreSystemFunctionsShown { get; }
    IDataController<CallTreePath> CallTreePrefix { get; }
  }

  /// <summary>The top methods of the stacks of the threads picked (of the call tree node's subtree while they follow the call
  /// tree), made anew when the filters, the following, the order, the search or the system functions' button change.</summary>
  internal sealed class TopMethodsModel : ITopMethodsModel
  {
    public TopMethodsModel(Lifetime lifetime, SnapshotFunctions functions, IDataProvider<IReadOnlyCollection<int>> threads, IDataProvider<CallNode> callTreeNode)
    {
      var followed = FollowCallTree.Combine(callTreeNode, (follow, node) => follow ? node : null);
      RootMethodName = followed.Transform(node => node?.NodeName.ToString());
      MethodsListModel = threads.Combine(followed).Combine(SortByTotal, AreSystemFunctionsShown, Search, (picked, byTotal, showSystem, search) =>
        Compute(functions, picked.Item1, picked.Item2, byTotal, showSystem, search));
      NoItemsText = MethodsListModel.Transform(model => model.Items.Count == 0 ? "No methods" : null);
      HideSystemFunctionsButtonState = AreSystemFunctionsShown.Invert();
    }

    public IDataController<bool> IsActive { get; } = DataProviders.Create(false);
    public IDataController<bool> FollowCallTree { get; } = DataProviders.Create(false);
    public IDataController<bool> SortByTotal { get; } = DataProviders.Create(false);
    public IDataController<string> Search { get; } = DataProviders.Create("");
    public IDataProvider<string> RootMethodName { get; }
    public IDataProvider<string> NoItemsText { get; }
    public ProgressModel ProgressModel { get; } = new ProgressModel();
    public IDataProvider<MethodsListModel> MethodsListModel { get; }
    public IDataProvider<bool> HideSystemFunctionsButtonState { get; }
    public Action<bool> HideSystemFunctionsButtonCallback => hide => AreSystemFunctionsShown.Value = !hide;
    public IDataController<bool> AreCalculatedForSelection { get; } = DataProviders.Create(false);
    public IDataController<bool> AreSystemFunctionsShown { get; } = DataProviders.Create(false);
    public IDataController<CallTreePath> CallTreePrefix { get; } = DataProviders.Create(new CallTreePath(new int[0]));

    private static long Get(Dictionary<int, long> payloads, int frame) => payloads.TryGetValue(frame, out var payload) ? payload : 0;

    /// <param name="node">the call tree's node whose subtree's stacks, from the node, are counted; null for all stacks</param>
    internal static MethodsListModel Compute(SnapshotFunctions functions, IReadOnlyCollection<int> threads, CallNode node, bool byTotal, bool showSystem, string search)
    {
      var own = new Dictionary<int, long>();
      var total = new Dictionary<int, long>();
      long all = 0;
      var path = node?.Path.Keys.ToList();
      foreach (var (samples, thread, stackFrames) in functions.Stacks.Where(stack => threads.Count == 0 || threads.Contains(stack.Thread)))
      {
        if (path != null && (thread != path[0] || !stackFrames.Take(path.Count - 1).SequenceEqual(path.Skip(1)))) continue;
        var frames = path == null ? stackFrames : stackFrames.Skip(Math.Max(path.Count - 2, 0)).ToArray();
        all += samples;
        foreach (var frame in frames.Distinct()) total[frame] = Get(total, frame) + samples;
        // with system functions hidden, the leaf is the last user function of the stack (or the system one if there is none)
        var leaf = frames.Length == 0 ? -1 : frames[frames.Length - 1];
        if (!showSystem && leaf >= 0 && functions.IsSystem(leaf))
          leaf = Enumerable.Reverse(frames).Where(frame => !functions.IsSystem(frame)).DefaultIfEmpty(leaf).First();
        if (leaf >= 0) own[leaf] = Get(own, leaf) + samples;
      }
      var items = total.Keys
        .Where(frame => showSystem || !functions.IsSystem(frame) || own.ContainsKey(frame))
        .Where(frame => string.IsNullOrEmpty(search) || functions.Frames[frame].IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
        .Select(frame =>
        {
          var payload = byTotal ? total[frame] : Get(own, frame);
          return new MethodsListItemModel(functions.Fuid(frame),
            new NamePair(CallTreeNames.Short(functions.Frames[frame]), CallTreeNames.Full(functions.Frames[frame]), functions.Frames[frame]),
            functions.IsSystem(frame), new Percents(all == 0 ? 0 : Math.Round(100.0 * payload / all, 2)), Get(own, frame), total[frame]);
        })
        .Where(item => (byTotal ? item.Total : item.Own) > 0)
        .OrderByDescending(item => byTotal ? item.Total : item.Own).ThenBy(item => item.NamePair.ToString())
        .ToList();
      return new MethodsListModel(items);
    }
  }
}

namespace JetBrains.DotTrace.Features.SnapshotComponents.Local.Common.CallTree
{
  /// <summary>The call tree's direction: from the roots down, or backtraces (not made from sampled stacks here).</summary>
  public sealed class RootStack
  {
    private readonly IDataController<bool> myIsBacktrace = DataProviders.Create(false);

    public IDataProvider<bool> IsBacktrace => myIsBacktrace;

    /// <summary>Backtraces are not built: the call tree stays top down.</summary>
    public void ChangeDirection(bool isBacktrace) => myIsBacktrace.Value = false;

    /// <summary>The snapshot has no async calls, whose continuations or awaits could be aggregated.</summary>
    public void ChangeAsyncContinuationAggregation(bool aggregate) { }

    public void ChangeAsyncAwaitsAggregation(bool aggregate) { }
  }

  public sealed class ProgressSource
  {
    public JetBrains.DotTrace.Features.TopMethods.ProgressModel CreateProgressModel() => new JetBrains.DotTrace.Features.TopMethods.ProgressModel();
  }

  /// <summary>What the call tree's panel shows beside the tree: its direction and the async calls' aggregation (a sampled
  /// snapshot has neither backtraces nor async calls).</summary>
  public sealed class CallTreePanelModel
  {
    public IDataProvider<bool> AreContinuationsAvailable { get; } = DataProviders.False;
    public IDataProvider<bool> AreAwaitsAvailable { get; } = DataProviders.False;
    public IDataProvider<string> ContinuationPayload { get; } = DataProviders.Null<string>();
    public IDataProvider<string> AwaitsPayload { get; } = DataProviders.Null<string>();
    public IDataProvider<bool> AggregateContinuations { get; } = DataProviders.False;
    public IDataProvider<bool> AggregateAwaits { get; } = DataProviders.False;
    public IDataProvider<bool> HasBacktraces { get; } = DataProviders.False;
    public RootStack RootStack { get; } = new RootStack();
    public ProgressSource ProgressSource => null;
  }
}
