/*
 * Stores call stacks as a forest of prefix trees in one chunked node list, so stacks with the same
 * outer frames share nodes. Each root holds one outermost frame and is found through a frame-keyed
 * map. Children form a singly linked sibling list through FirstChild and NextChild, and every node
 * points to its Parent. Merge walks and extends a path for a root-first frame sequence and returns
 * its deepest node. IsEqual compares a stored path with a sequence by climbing parents, and
 * GetFrames reads a path back leaf-first. Nodes are only appended, so node indexes stay stable.
 */
using System.Collections.Generic;
using DPA.Plugin.Model.Runtime;
using DPA.Plugin.Util;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Util.DataStructures;

namespace DPA.Plugin.Implementation.Inspector
{
  public class CallstackForest
  {
    /// <summary>
    /// Marks "no parent", "no child" and "no next sibling".
    /// </summary>
    public const int StopIndex = -1;
    
    private struct Node
    {
      public readonly int Parent;
      /// <summary>
      /// The only writable field, because a new child is prepended and its parent's head must be
      /// repointed after the child is stored.
      /// </summary>
      public int FirstChild;
      public readonly int NextChild;
      [CanBeNull] public readonly RuntimeStackFrame RuntimeStackFrame;

      private Node(int parent, int firstChild, int nextChild, [CanBeNull] RuntimeStackFrame stackFrame)
      {
        Parent = parent;
        FirstChild = firstChild;
        NextChild = nextChild;
        RuntimeStackFrame = stackFrame;
      }

      public Node(int parent, int nextChild, [CanBeNull] RuntimeStackFrame stackFrame)
        : this(parent, StopIndex, nextChild, stackFrame)
      {
      }
    }


    /// <summary>
    /// Handle to a node; NodeIndexComparer treats two entries as equal exactly when their node
    /// indexes match.
    /// </summary>
    public readonly struct NodeEntry
    {
      internal readonly int NodeIndex;

      public NodeEntry(int nodeIndex)
      {
        NodeIndex = nodeIndex;
      }

      public static IEqualityComparer<NodeEntry> NodeIndexComparer { get; } = new NodeIndexEqualityComparer();

      private sealed class NodeIndexEqualityComparer : IEqualityComparer<NodeEntry>
      {
        public bool Equals(NodeEntry x, NodeEntry y)
        {
          return x.NodeIndex == y.NodeIndex;
        }

        public int GetHashCode(NodeEntry obj)
        {
          return obj.NodeIndex;
        }
      }
    }

    /// <summary>
    /// Caps the node count so the total bytes of nodes stay within int range; Merge refuses input
    /// that could pass it.
    /// </summary>
    private static readonly int ourMaxNodesCount = int.MaxValue / Sizeof.Type<Node>();

    private readonly ChunkList<Node> myStorage = new ChunkList<Node>(4);
    /// <summary>
    /// Roots are found through this map, while deeper levels compare frames by reference in Merge
    /// and IsEqual.
    /// </summary>
    private readonly ChunkHashMap<RuntimeStackFrame, int> myRootIndixes = new ChunkHashMap<RuntimeStackFrame, int>();

    public int AddNode(int parent, int nextChild, [CanBeNull] RuntimeStackFrame stackFrame)
    {
      return myStorage.Add(new Node(parent, nextChild, stackFrame));
    }

    /// <summary>
    /// Returns frames from the given node up to its root, so innermost first, the reverse of the
    /// order Merge received; nodes with a null frame are skipped.
    /// </summary>
    public RuntimeStackFrame[] GetFrames(NodeEntry nodeEntry)
    {
      List<RuntimeStackFrame> runtimeFrames = new List<RuntimeStackFrame>();
      var curNodeIndex = nodeEntry.NodeIndex;
      while (curNodeIndex != StopIndex)
      {
        if (myStorage[curNodeIndex].RuntimeStackFrame != null)
        {
          runtimeFrames.Add(myStorage[curNodeIndex].RuntimeStackFrame);
        }
        curNodeIndex = myStorage[curNodeIndex].Parent;
      }

      return runtimeFrames.ToArray();
    }

    public NodeEntry GetEntry(int nodeIndex)
    {
      return new NodeEntry(nodeIndex);
    }

    /// <summary>
    /// Compares from the last frame backwards while climbing parents. Example: stored path A→B→C at
    /// node C against [A,B,C] matches C, B, A and index ends at -1, so true. Against [X,B,C] the
    /// root's A is not X and the result is false. If the root is passed before all frames are
    /// checked, index stays at or above 0 and the result is false.
    /// </summary>
    public bool IsEqual(int nodeIndex, SubArray<RuntimeStackFrame> stackFrames)
    {
      var index = stackFrames.Length;
      while (index-- > 0 && nodeIndex != StopIndex)
      {
        if (!ReferenceEquals(myStorage[nodeIndex].RuntimeStackFrame, stackFrames[index]))
          return false;
        nodeIndex = myStorage[nodeIndex].Parent;
      }

      return index < 0;
    }

    /// <summary>
    /// Returns -1 without changing anything when adding every frame as a new node could exceed the
    /// cap; the check counts all frames, even ones already stored.
    /// </summary>
    public int Merge(SubArray<RuntimeStackFrame> stackFrames)
    {
      if (myStorage.Count + stackFrames.Length > ourMaxNodesCount)
        return -1;

      // The outermost frame selects or creates the root.
      if (!myRootIndixes.TryGetValue(stackFrames[0], out var curIndex))
      {
        curIndex = AddNode(parent: StopIndex, nextChild: StopIndex, stackFrames[0]);
        myRootIndixes.Add(stackFrames[0], curIndex);
      }

      var parentIndex = curIndex;
      var nodeIndex = myStorage[parentIndex].FirstChild;
      var depth = 1;
      // Descends while a child matches the next frame by reference, otherwise moves to the next
      // sibling. Example: stored A→B→C, merging [A,B,D] matches B at depth 1. At depth 2, C is not
      // D and no sibling remains, leaving parentIndex at B and depth at 2.
      while (depth < stackFrames.Length && nodeIndex != StopIndex)
      {
        if (ReferenceEquals(myStorage[nodeIndex].RuntimeStackFrame, stackFrames[depth]))
        {
          parentIndex = nodeIndex;
          nodeIndex = myStorage[nodeIndex].FirstChild;
          depth++;
        }
        else
        {
          nodeIndex = myStorage[nodeIndex].NextChild;
        }
      }

      var lastInserted = parentIndex;
      // Appends the unmatched tail, each new node prepended as its parent's first child; in the
      // example D becomes B's first child with C as its next sibling, and D's index is returned.
      while (depth < stackFrames.Length)
      {
        lastInserted = AddNode(parent: parentIndex, nextChild: myStorage[parentIndex].FirstChild, stackFrames[depth]);

        // Written through a reference so the stored node itself changes.
        myStorage.GetByRef(parentIndex).FirstChild = lastInserted;

        parentIndex = lastInserted;
        depth++;
      }

      // If the whole sequence already existed, this is the existing deepest node.
      return lastInserted;
    }
  }
}
