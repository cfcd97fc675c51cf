/*
 * Turns the selected call-tree node id into data rules for an IDE data context. GetDataRules
 * yields nothing unless exactly one id is given. With one id it first yields rules for the whole
 * tree: the facade, the root prefix path, the backtrace flag and a false top-methods flag. Only if
 * the id resolves through the id map to a view-model node does it go on to yield rules for that
 * node's function id, folding modifier, name, the node itself and its prefix flag. The sequence is
 * lazy, so the map is consulted only when the rules are enumerated.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.Common.Util;
using JetBrains.Common.Util.Shell.Actions;
using JetBrains.DotTrace.DataStructures.CallTree;
using JetBrains.DotTrace.DataStructures.CallTree.Backend;
using JetBrains.DotTrace.DataStructures.Other;
using JetBrains.DotTrace.DataStructures.ViewModelSharedInterfaces;
using JetBrains.Diagnostics;
using JetBrains.IDE.UI.Extensions.Properties;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.DotTrace.Ide.Rider.CallTree
{
  public class CurrentCallTreeDataRuleProvider
  {
    private static readonly ILogger ourLogger = Logger.GetLogger<CurrentCallTreeDataRuleProvider>();

    [NotNull]
    private readonly ICallTree myCallTree;

    private readonly IdMap<ICallTreeNodeViewModel> myIdMap;

    public CurrentCallTreeDataRuleProvider([NotNull] ICallTree callTree, IdMap<ICallTreeNodeViewModel> idMap)
    {
      myCallTree = callTree ?? throw new ArgumentNullException(nameof(callTree));

      myIdMap = idMap;
      ourLogger.Trace()?.Log($".ctor callTree@{callTree.GetHashCode()} map@{idMap.GetHashCode()}");
    }

    public IEnumerable<IDataRule> GetDataRules([CanBeNull] List<string> nodeIds)
    {
      // ToSingleNodeId returns null for a null or empty list and throws when more than one id is
      // given, so multiple selected ids are not handled here.
      var nodeId = nodeIds.ToSingleNodeId();
      ourLogger.Trace()?.Log($"GetDataRules callTree@{myCallTree.GetHashCode()} nodeId:{nodeId}");
      if (nodeId == null)
        yield break;

      yield return CallTreeDataConstants.CallTreeModelFacade.CreateDataRule<ICallTreeFacade>(myCallTree);
      yield return CallTreeDataConstants.CallTreePathForMerging.CreateDataRule<CallTreePath>(myCallTree.RootPrefix);
      yield return CallTreeDataConstants.IsBacktrace.CreateDataRule(myCallTree.IsBacktrace);
      // Always false in this provider, whereas the top-methods provider reads this value from its
      // model.
      yield return CallTreeDataConstants.TopMethodsCalculatedForSelection.CreateDataRule<bool>(false);

      // An id missing from the map still leaves the tree-level rules above in effect; only the
      // node-specific rules are skipped.
      if (!myIdMap.TryGetNode(nodeId, out var modelNode))
        yield break;

      ourLogger.Trace()?.Log($"GetDataRules callTree@{myCallTree.GetHashCode()} nodeId:{nodeId} modelNode:{modelNode}");
      yield return CallTreeDataConstants.SelectedFuid.CreateDataRule(modelNode.Fuid.ToNullable());

      // When ForNode gives null, both folding rules are omitted, including the one exposing the
      // modifier as an IFocusNextImportantCallProvider.
      var foldingModifier = NodeFoldingModifier.ForNode(modelNode);
      if (foldingModifier != null)
      {
        yield return CallTreeDataConstants.SelectedNodeFoldingModifier.CreateDataRule(foldingModifier);
        yield return FocusNextImportantCallDataConstants.Instance.CreateDataRule<IFocusNextImportantCallProvider>(foldingModifier);
      }

      yield return CallTreeDataConstants.SelectedMethodName.CreateDataRule(modelNode.NamePair);
      yield return CallTreeDataConstants.TreeSelectedNode.CreateDataRule<ICallTreeNodeViewModel>(modelNode);
      yield return CallTreeDataConstants.IsPrefixNode.CreateDataRule(modelNode.IsPrefixNode);
    }
  }
}
