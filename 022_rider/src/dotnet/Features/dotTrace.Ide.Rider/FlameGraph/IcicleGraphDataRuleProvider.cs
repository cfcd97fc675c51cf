/*
 * Turns a selection in the icicle graph into a call tree facade data rule. The selected id indexes
 * two parallel lists: the flat graph nodes and the static tree nodes. The provider walks parent
 * offsets up to a root, then wraps the selected node and that path in a Facade, which answers call
 * tree queries through the shared static tree.
 */
namespace JetBrains.DotTrace.Ide.Rider.FlameGraph
{
  using System.Collections.Generic;
  using System.Linq;
  using Application.DataContext;
  using JetBrains.Common.Util;
  using DataStructures.CallTree;
  using DataStructures.CallTree.Backend;
  using Features.CallTree.StaticTree;
  using DataStructures.ViewModelSharedInterfaces;
  using JetBrains.Rider.Model;
  using JetBrains.Common.Util.Metadata;

  public class IcicleGraphDataRuleProvider
  {
    private readonly IStaticTree myStaticTree;
    private readonly List<FlameGraphNode> myTreeNodes;
    private readonly List<IStaticTreeNode> myIndexToNodeMap;

    public IcicleGraphDataRuleProvider(
      IStaticTree staticTree,
      List<FlameGraphNode> treeNodes,
      List<IStaticTreeNode> indexToNodeMap)
    {
      myStaticTree = staticTree;
      myTreeNodes = treeNodes;
      myIndexToNodeMap = indexToNodeMap;
    }


    public IEnumerable<IDataRule> GetDataRules(List<string> ids)
    {
      // An empty id list yields no rules, while more than one id makes SingleOrDefault throw.
      var id = ids.SingleOrDefault();
      if (id == null)
        yield break;

      var parsedId = int.Parse(id);
      // A ParentOffset equal to the last list index marks a node with no parent and ends the walk.
      // For example, with 5 nodes, a node whose ParentOffset is 4 gets no parent.
      var nodesFromRoot = parsedId.GetPathToRoot(i =>
          myTreeNodes[i].ParentOffset != myTreeNodes.Count - 1
            ? myTreeNodes[i].ParentOffset
            : (int?)null)
        .Select(i => myIndexToNodeMap[i]);
      // nodesFromRoot is a lazy query, rerun each time the facade enumerates it. The clipboard
      // text treats its first element as the selected node.
      var facade = new Facade(
        myStaticTree,
        myIndexToNodeMap[parsedId],
        nodesFromRoot);
      yield return new DataRule<ICallTreeFacade>(
        "Call tree model facade",
        CallTreeDataConstants.CallTreeModelFacade,
        facade);
    }

    private class Facade : ICallTreeFacade
    {
      private readonly IStaticTree myStaticTree;
      private readonly IStaticTreeNode mySelectedNode;
      private readonly IEnumerable<IStaticTreeNode> mySelectedPathToRoot;

      public Facade(
        IStaticTree staticTree, 
        IStaticTreeNode selectedNode, 
        IEnumerable<IStaticTreeNode> selectedPathToRoot)
      {
        myStaticTree = staticTree;
        mySelectedNode = selectedNode; 
        mySelectedPathToRoot = selectedPathToRoot;
      }

      public bool IsPrefixNodeSelected => true;

      public CallTreePath GetPathToAsyncParent()
      {
        throw new System.NotSupportedException();
      }

      public bool ScopeAndMergeDisabled(FunctionUIDm fuid)
      {
        return fuid.ScopeAndMergeDisabled();
      }

      public bool HasSelectedNode => true;

      public CallTreePath GetSelectedNodePath()
      {
        return myStaticTree.GetPathToRoots(mySelectedNode);
      }

      public bool IsLogicalRoot(CallTreePath selectedPrefix)
      {
        return myStaticTree.IsLogicalRoot(selectedPrefix);
      }

      public string GetSelectedSubtreeClipboardData()
      {
        var pathToRoot = mySelectedPathToRoot.ToList();
        // The output is payload and name, a blank line, a "Stack trace" header, a blank line, then
        // one node name per line along the path.
        var selectedNode = pathToRoot[0];
        var stringBuilder = new System.Text.StringBuilder();
        stringBuilder.AppendLine($"{selectedNode.FormattedPayload} in {selectedNode.NodeName}");
        stringBuilder.AppendLine();
        stringBuilder.AppendLine("Stack trace");
        stringBuilder.AppendLine();
        foreach (var node in pathToRoot)
        {
          stringBuilder.AppendLine($"{node.NodeName}");
        }

        return stringBuilder.ToString();
      }
    }
  }
}
