/*
 * Bundles a call-tree view model node with the selection, expansion, double-click and child-list
 * handles of a remote tree node, and seeds both flags from the model's current state.
 */
using JetBrains.Common.Util.RemotableTree;
using JetBrains.DataFlow;
using JetBrains.DotTrace.DataStructures.CallTree.Backend;

namespace JetBrains.DotTrace.Ide.Rider.CallTree
{
  public class TreeNode
  {
    public TreeNode(
      ICallTreeNodeViewModel modelNode,
      IProperty<bool> selected,
      SimpleSignal doubleClick,
      IProperty<bool> expanded,
      IListEvents<object> children
    )
    {
      ModelNode = modelNode;

      Selected = selected;
      // Null handles are skipped, but a non-null one needs a non-null ModelNode; the flags are
      // copied once and this class does not link later changes.
      if (Selected != null)
        Selected.Value = ModelNode.IsSelected;

      DoubleClick = doubleClick;

      Expanded = expanded;
      if (Expanded != null)
        Expanded.Value = ModelNode.IsExpanded;

      Children = children;
    }

    public ICallTreeNodeViewModel ModelNode { get; }
    public IProperty<bool> Selected { get; }
    public SimpleSignal DoubleClick { get; }
    public IProperty<bool> Expanded { get; }
    public IListEvents<object> Children { get; }
  }

  public class LoadingNodeModel
  {
  }
}
