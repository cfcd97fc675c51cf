/*
 * Defines a fixed tree of inspection keys and descriptions, plus a two-way map from issue types to
 * leaf keys. The root DPA0000 holds the memory node DPA0001, which holds three leaves. Lookups
 * walk the whole tree and take the first node whose key matches, so a key missing from the tree
 * throws from First.
 */
using System.Collections.Generic;
using System.Linq;
using DPA.Plugin.Model;
using JetBrains.Annotations;
using JetBrains.Collections;
using JetBrains.Common.Util;
using JetBrains.Util.dataStructures;

namespace DPA.Plugin.Implementation.Highlightings
{
  public static class Inspections
  {
    public class Node
    {
      public string Key;
      public string Description;
      public List<Node> Children;

      /// <summary>
      /// Children is always a fresh list, empty when none are given, so traversal never meets null.
      /// </summary>
      public Node(string key, string description, IEnumerable<Node>? children = null)
      {
        Key = key;
        Description = description;
        Children = new List<Node>();
        if (children != null)
        {
          Children.AddRange(children);
        }
      }
    }

    public static Node All =
      new Node("DPA0000", "DPA issues", new[]
      {
        new Node("DPA0001", "Memory allocation issues", new[]
        {
          new Node("DPA0002", "Excessive memory allocations in SOH"),
          new Node("DPA0003", "Excessive memory allocations in LOH"),
          new Node("DPA0004", "Closure object allocation"),
        }),
      });

    public static BidirectionalMapOnDictionary<IssueType, string> IssueTypeToKey
      = new BidirectionalMapOnDictionary<IssueType, string>
      {
        {IssueType.Closure, "DPA0004"},
        {IssueType.Loh, "DPA0003"},
        {IssueType.TopSoh, "DPA0002"},
      };

    [NotNull]
    public static IEnumerable<Node> TraverseTree([NotNull] Node root)
    {
      return root.TraverseTree(n => n.Children);
    }

    public static Node MemoryInspectionsNode()
    {
      // Returns the DPA0001 node, the parent of all three memory leaves, used for the catch-all
      // suppression.
      return All.TraverseTree(n => n.Children).First(n => n.Key == "DPA0001");
    }

    public static Node GetInspection(IssueType issueType)
    {
      return TraverseTree(All).First(n => n.Key == IssueTypeToKey.GetRightByLeft(issueType));
    }
  }
}
