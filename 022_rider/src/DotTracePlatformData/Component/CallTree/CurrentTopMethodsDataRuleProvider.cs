/*
 * Builds data rules for a single selected entry in a top-methods list. For that one id it yields
 * rules whose values come from the model's properties: whether methods are calculated for the
 * selection, the hotspot mode and the call-tree prefix. Then, if the id maps to a list item, it
 * adds the item's function id and name and a false prefix-node flag.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.Common.Util.Shell.Actions;
using JetBrains.DotTrace.DataStructures.CallTree.Backend;
using JetBrains.DotTrace.DataStructures.Other;
using JetBrains.Diagnostics;
using JetBrains.DotTrace.Features.TopMethods;
using JetBrains.IDE.UI.Extensions.Properties;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.DotTrace.Ide.Rider.CallTree
{
  public class CurrentTopMethodsDataRuleProvider
  {
    private static readonly ILogger ourLogger = Logger.GetLogger<CurrentTopMethodsDataRuleProvider>();

    [NotNull]
    private readonly ITopMethodsModel myModel;

    private readonly IdMap<MethodsListItemModel> myIdMap;

    public CurrentTopMethodsDataRuleProvider([NotNull] ITopMethodsModel model, IdMap<MethodsListItemModel> idMap)
    {
      myModel = model ?? throw new ArgumentNullException(nameof(model));

      myIdMap = idMap;
      ourLogger.Trace()?.Log($".ctor topMethods@{model.GetHashCode()} map@{idMap.GetHashCode()}");
    }

    public IEnumerable<IDataRule> GetDataRules([CanBeNull] List<string> nodeIds)
    {
      var nodeId = nodeIds.ToSingleNodeId();
      ourLogger.Trace()?.Log("GetDataRules nodeId:" + nodeId);
      if (nodeId == null)
        yield break;

      // These rules take lambdas, so the model properties are read whenever a lambda is invoked
      // with a context rather than once while GetDataRules runs; later changes to the properties
      // are therefore seen.
      yield return CallTreeDataConstants.TopMethodsCalculatedForSelection.CreateDataRule(context =>
        myModel.AreCalculatedForSelection.Value);
      yield return CallTreeDataConstants.HotspotMode.CreateDataRule(context =>
        myModel.AreSystemFunctionsShown.Value ? PayloadMode.HotSpotWithSystemFunctions : PayloadMode.ManagedCodeHotSpot);

      yield return CallTreeDataConstants.CallTreePathForMerging.CreateDataRule(context => myModel.CallTreePrefix.Value);

      if (!myIdMap.TryGetNode(nodeId, out var modelNode))
        yield break;

      ourLogger.Trace()?.Log($"{nameof(GetDataRules)} nodeId:{nodeId} modelNode:{modelNode}");
      // Fuid is passed as it is here, while the call-tree provider converts it with ToNullable.
      yield return CallTreeDataConstants.SelectedFuid.CreateDataRule(modelNode.Fuid);
      yield return CallTreeDataConstants.SelectedMethodName.CreateDataRule(modelNode.NamePair);
      // Fixed to false for every list item.
      yield return CallTreeDataConstants.IsPrefixNode.CreateDataRule(false);
    }
  }
}
