using System;
using System.Collections.Generic;
using JetBrains.Launcher.Msil.BorrowFromShell;

namespace JetBrains.Util
{
    internal static class GraphAlgorithms
    {
        public enum WalkInstruction
        {
            GoDownIfFirstTime, // Passing down the node for the first time.
            GoDown, // Go over the next nodes no matter if the node has been passed through or not.
            GoUp, // Do not go down the node.
            Abort // Stop the search.
        }

        public enum Visit
        {
            FirstTime, // This is the first visit - traversal for this node has never been done.
            MultipleTimes, // This is with high probability a multiple visit - if there were no end-loops (which cause no repetitive visits) we might see the node was passed on exactly the same walking path as in some time, in such case we anyway cannot distinguish it from circular dependency path.
            CircularDependency // The method discovers circular dependency by the fact that it visits the node several times without passing until this node.
        }

        public delegate WalkInstruction PassingOnWayDownDelegate<TNode>(TNode node, Visit visit, IList<TNode> path);

        /// <summary>
        /// An iterative depth-first walk with explicit stacks, so deep graphs cannot overflow the
        /// call stack. The simple callback runs on first visits only, the entering callback then
        /// decides whether to descend, and the way-up callback runs only for nodes that were
        /// descended into. Nodes must be non-null and usable as dictionary keys.
        /// </summary>
        public static void DepthFirstSearch<TNode>(IEnumerable<TNode> rootcollection,
            Func<TNode, IEnumerable<TNode>> FGetLinkedNodes,
            PassingOnWayDownDelegate<TNode> FEnteringOnWayDown = null,
            Action<TNode> FPassingOnWayDownSimple = null,
            Action<TNode> FPassingOnWayUp = null)
        {
            if (rootcollection == null) throw new ArgumentNullException("rootcollection");
            if (FGetLinkedNodes == null) throw new ArgumentNullException("FGetLinkedNodes");

            // the stack of currently walked nodes;
            // atm we also store this stack in instance at FEnteringOnWayDown or other user processing lambdas;
            List<TNode> path = new List<TNode>();

            // the stack of enumerators over the walked nodes;
            // the current enumerator is stored on the top of this stack, it's node is the one we are asking which nodes are linked to it now
            List<IEnumerator<TNode>> enumeratorstack = new List<IEnumerator<TNode>>();

            // records how many times had the node been visited; if a node appears here it means we have returned back after passing it and have not finished the search yet
            Dictionary<TNode, int> nodevisitcount = new Dictionary<TNode, int>();

            try
            {
                // The root enumerator stands for a fake node that has an empty path.
                enumeratorstack.Push(rootcollection.GetEnumerator()); // we are based on called ability to determine if the caller has passed an empty collection - so we initially store the enumerator of the root collection on the stack

                while (enumeratorstack.Count > 0) // we will break when the enumerator stack becomes empty
                {
                    IEnumerator<TNode> currentenum = enumeratorstack.Peek(); // the enumerator over the childs of the node we are now processing (the last one in the path collection) (may be also the enumerator of the root collection - in such case the path will be empty at that moment) 

                    if (!currentenum.MoveNext()) // see if we have ended over all the nodes this enumerator enumerates for us
                    {
                        currentenum.Dispose(); // free the resource (e.g. if this was an iterator, also dispose it and exit it's code)
                        enumeratorstack.Pop(); // remove it from the enumeration stack

                        if (path.Count > 0) // do not try to walk from the fake node
                        {
                            // go up the tree (again, this is not processed at the first iteration, when we have just passed the root enumerator)
                            TNode node = path.Pop(); // pop the last pushed node (note that the top node in the path is already another one than this - the enumerator over this previous node had just been popped)
                            // Going up brings the count back to 0. Afterwards 0 means "visited
                            // before" and a positive count means "still on the current path".
                            nodevisitcount[node]--; // count the way up as a visit - so that if we visit this node again, we do not count it as first visit (this can happen e.g. if the node A has two parents B and C) 

                            if (FPassingOnWayUp != null)
                                FPassingOnWayUp(node);
                        }
                    }
                    else
                    {
                        TNode node = currentenum.Current;
                        if (node == null)
                            throw new InvalidOperationException("No NULL items expected in enumeration.");

                        int totalpasscount;
                        // Example: with A->B, A->C, B->D and C->D, reaching D a second time via C
                        // finds count 0, which is MultipleTimes. With A->B->A, A still has count
                        // 1, which is CircularDependency.
                        Visit visit = nodevisitcount.TryGetValue(node, out totalpasscount) ? (totalpasscount == 0 ? Visit.MultipleTimes : Visit.CircularDependency) : Visit.FirstTime;
                        nodevisitcount[node] = totalpasscount + 1; // the node is added to the traversed path no matter what the consumer will say
                        path.Add(node);

                        if (FPassingOnWayDownSimple != null && visit == Visit.FirstTime)
                            FPassingOnWayDownSimple(node);

                        var walkinstruction = WalkInstruction.GoDownIfFirstTime;
                        if (FEnteringOnWayDown != null)
                            walkinstruction = FEnteringOnWayDown(node, visit, path);

                        // Abort returns at once, without way-up callbacks for the nodes on the
                        // path. The finally block still disposes the open enumerators.
                        if (walkinstruction == WalkInstruction.Abort)
                            return;
                        else if (walkinstruction == WalkInstruction.GoDown || (walkinstruction == WalkInstruction.GoDownIfFirstTime && visit == Visit.FirstTime))
                            enumeratorstack.Push(FGetLinkedNodes(node).GetEnumerator()); // ready to go into the next level (start spanning our children)
                        else
                        {
                            // The node is not descended into, so its push and count are undone,
                            // and the way-up callback is not called for it.
                            path.Pop();
                            nodevisitcount[node]--; // count the way up as a visit
                        }
                    }
                }
            }
            finally
            {
                // dispose all still undisposed enumerators from our stack
                while (enumeratorstack.Count > 0)
                    enumeratorstack.Pop().Dispose();
            }
        }
    }
}
