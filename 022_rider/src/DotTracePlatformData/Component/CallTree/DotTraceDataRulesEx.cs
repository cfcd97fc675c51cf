/*
 * Reduces a node-id collection to one id: null for a null or empty collection, otherwise its only
 * element; several ids throw.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.DotTrace.Ide.Rider.CallTree
{
  public static class DotTraceDataRulesEx
  {
    [CanBeNull]
    public static string ToSingleNodeId([CanBeNull] this IReadOnlyCollection<string> nodeIds)
    {
      return nodeIds.IsNullOrEmpty() ? null : nodeIds.Single();
    }
  }
}
