/*
 * Finds snapshot call-tree entries that match a method or other function from the code model.
 * Search names come from NavigationUtils, and matching is done through the shared navigation info
 * provider.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Common.Util.Metadata.Navigation;
using JetBrains.Common.Util.Navigation;
using JetBrains.Common.Util.Navigation.Psi;
using JetBrains.Common.Util.SignatureTree;
using JetBrains.DotTrace.Features.SnapshotSelector.Selectors.DalAdapters;
using JetBrains.DotTrace.DalInterface.Timeline;
using JetBrains.ReSharper.Psi;
using JetBrains.Util;

namespace JetBrains.DotTrace.Ide.Core.Common.Navigation.ToSnapshot.NavigationAlgorithm
{
  public class FunctionNavigationAlgorithm : NavigationAlgorithmBase<IFunction>
  {
    public FunctionNavigationAlgorithm(INavigationInfoProviderMerged navigationInfoProvider) : base(navigationInfoProvider)
    {
    }

    protected override IEnumerable<string> GetSearchNamesImpl(IFunction element)
    {
      return NavigationUtils.GetSearchNames(element);
    }

    protected override IEnumerable<NavigationPoint> GetMatchedNavigationPoints(IFunction element,
      IEnumerable<INamespaceTreeNode> nodes)
    {
      // Each candidate node is reduced to its function id. NavigationUtils then checks each id
      // lazily against the function's metadata.
      var fuids = nodes.Select(n => n.GetFuid());
      return NavigationUtils.GetMatchedNavigationPoints(element, NavigationInfoProvider, fuids);
    }
  }
}
