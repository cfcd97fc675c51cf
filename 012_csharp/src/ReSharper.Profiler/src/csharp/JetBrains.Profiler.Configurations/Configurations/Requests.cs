/*
 * Extension helpers that query the configuration tree under Root.Instance. The tree is laid out as
 * OS, then profiling action, then runtime, then option nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Collections;
using JetBrains.Common.Util;
using JetBrains.Rider.Model;

namespace JetBrains.Profiler.Configurations
{
  public static class Requests
  {
    [CanBeNull]
    public static DictNode<Runtime> GetActionRoot(this Os os, ProfilingAction action) =>
      (DictNode<Runtime>) GetOsRoot(os)?.GetValueSafe(action);

    [CanBeNull]
    public static DictNode<ProfilingAction> GetOsRoot(this Os os) => (DictNode<ProfilingAction>) Root.Instance.GetValueSafe(os);

    public static Node GetRoot() => Root.Instance;

    [CanBeNull]
    public static Node FirstNodeOfType(this Type type) => FirstNodeOfType(Root.Instance, type);

    [CanBeNull]
    public static Node FirstNodeOfType([NotNull] this Node root, Type type) =>
      root.TraverseTree(n => n.Children).FirstOrDefault(n => n.GetType() == type);

    /// <summary>
    /// Lists the runtimes under one action whose subtree contains a node of the given type.
    /// </summary>
    public static List<Runtime> GetRuntimes(DictNode<Runtime> actionRoot, Type containsNodeType)
    {
      var result = new HashSet<Runtime>();
      foreach (var (key, node) in actionRoot.ChildrenDict)
      {
        if (FirstNodeOfType(node, containsNodeType) != null)
          result.Add(key);
      }
      return result.ToList();
    }
  }
}
