/*
 * Builds the flame graph (icicle) view for a snapshot: a vertical grid holding a call-tree toolbar
 * with Backtraces forced off, above a BeFlameGraph control. The filtered icicle static tree is
 * piped only while ShowFlameGraph is on, and its TreeUpdate event makes the pipe emit again.
 * TransformAsync turns each tree into a flat node list through a post-order DFS walk. Each result
 * registers a data rule provider under the graph's control id for the lifetime given with that
 * value, then replaces the graph's tree. The nested FakeRoot joins all roots under one node, and
 * DfsTreeWriter gathers nodes, metadata and the back-mapping to static tree nodes, aligned by
 * index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.UI.ActionsRevised.Loader;
using JetBrains.Collections.Viewable;
using JetBrains.Common.CallTreeStorage.Dfs;
using JetBrains.Common.Util;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Common.Util.FormattedText;
using JetBrains.DotTrace.DataStructures.Other;
using JetBrains.DotTrace.DataStructures.Other.Payloads;
using JetBrains.DotTrace.DataStructures.Snapshot;
using JetBrains.DotTrace.Features.Actions.Icicle;
using JetBrains.DotTrace.Features.CallTree.StaticTree;
using JetBrains.DotTrace.Features.Filtration.InstantiatedFilters;
using JetBrains.DotTrace.Ide.Rider.FlameGraph;
using JetBrains.DotTrace.Ide.Rider.Helpers.Actions;
using JetBrains.DotTrace.Ide.Rider.Settings;
using JetBrains.DotTrace.Ide.Rider.ShellComponents;
using JetBrains.IDE.UI.Extensions;
using JetBrains.Lifetimes;
using JetBrains.Rider.Model;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.Common.Util.TreeStructure.DfsTraverse;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.DotTrace.Ide.Rider.SnapshotComponents.Local.Features
{
  [SnapshotComponent]
  public class RiderDotTraceIcicle
  {
    /// <summary>
    /// Serves as the graph's control id and as the key under which its data rules are registered.
    /// </summary>
    public const string BeControlId = "DotTraceFlameGraph";
    
    public BeControl Data { get; }
    
    public RiderDotTraceIcicle(Lifetime lifetime, [NotNull] IDataContainer<InstantiatedCallTreeFilter> callTreeFilter, ILogger logger, SnapshotDataRulesProvider snapshotDataRulesProvider, 
      IActionDefs actionDefs, IRiderViewSettingsProvider viewSettings, RiderDotTraceCallTreeToolbar toolbarFactory)
    {
      // The pipeline below is gated by ControlActivation on this setting, so the view starts with
      // it reset to false.
      viewSettings.ShowFlameGraph.Value = false;
      var grid = BeControls.GetEmptyGrid(GridOrientation.Vertical);
      var toolbar = toolbarFactory.CreateToolbar(lifetime, true);
      grid.AddElement(toolbar, BeSizingType.Measure, BeAlignment.Stretch);

      var graph = new BeFlameGraph(actionDefs.GetActionId<IcicleActionGroup>());
      graph.ControlId.Value = BeControlId;
      
      // AsDataProvider subscribes to TreeUpdate and unsubscribes through the two handlers. Flatten
      // then turns the provider of providers into a single stream of trees.
      callTreeFilter.Data.IcicleTree
        .ControlActivation(viewSettings.ShowFlameGraph)
        .TransformSafe(tree => tree.AsDataProvider<IStaticTree, IStaticTree, object>(
          t => t,
          (t, action) => t.TreeUpdate += action,
          (t, action) => t.TreeUpdate -= action))
        .Flatten()
        .TransformAsync(lifetime.CreateDataPipeLifetime(),
          (staticTree, controller) =>
          {
            // A null tree yields a default (null, null) pair instead of a build.
            if (staticTree == null)
              return default;

            return BuildFlameGraphTree(staticTree, logger, controller);
        }).SubscribeWithLifetimeSafe(lifetime, (lt, pair) =>
          {
            // lt is the lifetime handed with this value, and the data rule registration below is
            // tied to it.
            var (dataRuleProvider, tree) = pair;
            
            snapshotDataRulesProvider.RegisterDataRuleProvider(lt, graph.ControlId.Value,
              s => dataRuleProvider.GetDataRules(s));

            graph.Tree.Value = tree;
        });
      
      grid.AddElement(graph, BeSizingType.Auto, BeAlignment.Stretch);
      
      Data = grid;
    }

    /// <summary>
    /// Wraps the static tree's roots under a synthetic root and walks the result depth-first,
    /// cancellable through controller. It returns the node array for the graph and a rule provider
    /// that maps node indexes back to static tree nodes.
    /// </summary>
    private static (IcicleGraphDataRuleProvider, FlameGraphTree) BuildFlameGraphTree(IStaticTree staticTree, ILogger logger, IExecutionController controller)
    {
      // The roots are materialized once because they are used twice: for the payload sum and as
      // the children of the synthetic root.
      var roots = staticTree.GetRoots(controller).ToArray();
      
      using (logger.StopwatchCookie(nameof(RiderDotTraceIcicle), "IcicleTree building"))
      {
        // The synthetic root's payload is the total of the roots; for example, roots of 30 and 70
        // give 100.
        var fakeRoot = new FakeRoot(roots.Sum(r => r.RawPayload));
        var traverse = new TreeDfsTraverse<IStaticTreeNode>(
          rootProvider: () => fakeRoot,
          childrenProvider: (node) =>
          {
            if (node is FakeRoot)
              return roots;
            // Null children are treated as none, so that node becomes a leaf.
            return staticTree.GetChildren(node, controller) ?? Enumerable.Empty<IStaticTreeNode>();
          });

        var writer = new DfsTreeWriter();
        // The post-order emitter reports children before their parent to the writer.
        var writerWrapper = new PostOrderDfsNodeEmitter<RawNodeSkipContext<TVoid>, int, TVoid, IStaticTreeNode>(writer, -1);
        traverse.Traverse(writerWrapper, controller);
        
        // writer.Mapping holds the static node for each index of writer.Nodes, including FakeRoot
        // at its own index.
        var dataRuleProvider = new IcicleGraphDataRuleProvider(staticTree, writer.Nodes, writer.Mapping);
        var flameGraphTree = new FlameGraphTree(writer.Nodes, writer.Metadata);

        return (dataRuleProvider, flameGraphTree);
      }
    }
    
    /// <summary>
    /// Synthetic node that parents every real root. Its name and payload text are fixed
    /// placeholders, and IsSystem is null, so its metadata gets Flags.Default. PropertyChanged is
    /// never raised.
    /// </summary>
    private class FakeRoot : IStaticTreeNode
    {
      public FakeRoot(ulong rawPayload)
      {
        RawPayload = rawPayload;
      }

      public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
      public ulong RawPayload { get; }
      public FormattedText NodeName { get; } = new FormattedText("FakeNode");
      public IFormattedPayload FormattedPayload { get; } = new FormattedPayload("FakePayload", "FakeTooltip");
      public bool? IsSystem { get; }
    }

    /// <summary>
    /// Collects the emitted DFS nodes into three parallel lists indexed by the emitter's new node
    /// index. Only EndNodeProcessing records anything.
    /// </summary>
    private class DfsTreeWriter : IEmittedDfsNodeConsumer<int, TVoid, IStaticTreeNode>
    {
      public DfsTreeWriter()
      {
        Nodes = new List<FlameGraphNode>();
        Metadata = new List<FlameGraphNodeMetadata>();
        Mapping = new List<IStaticTreeNode>();
      }


      public List<FlameGraphNode> Nodes { get; }
      public List<FlameGraphNodeMetadata> Metadata { get; }
      public List<IStaticTreeNode> Mapping { get; }
      
      public void StartNodeProcessing(IStaticTreeNode oldIndex, int newIndex, int leftIndex, TVoid key)
      {
      }

      /// <summary>
      /// AddAndResize stores each entry at newIndex rather than appending, which keeps Nodes,
      /// Metadata and Mapping aligned however nodes finish. The raw payload is cast to long, counts
      /// are kept only when HasCounts is true, and only IsSystem == true sets Flags.System; null or
      /// false gives Flags.Default.
      /// </summary>
      public void EndNodeProcessing(IStaticTreeNode oldNode, int newIndex, DfsNode<int, TVoid> node)
      {
        Nodes.AddAndResize(newIndex, new FlameGraphNode(newIndex, node.ParentOffset, node.LeftOffset, (long) oldNode.RawPayload));
        Metadata.AddAndResize(newIndex, new FlameGraphNodeMetadata(oldNode.NodeName.ToString(), oldNode.FormattedPayload.Payload,
            oldNode.FormattedPayload.HasCounts ? oldNode.FormattedPayload.Counts : null, oldNode.IsSystem == true ? Flags.System : Flags.Default));
        Mapping.AddAndResize(newIndex, oldNode);
      }

      public void OnFinish(uint nodesCount)
      {
      }
    }
  }

}
