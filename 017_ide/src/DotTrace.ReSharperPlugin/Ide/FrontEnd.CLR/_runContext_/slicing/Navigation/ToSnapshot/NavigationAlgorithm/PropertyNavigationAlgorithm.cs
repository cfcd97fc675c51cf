/*
 * Handles properties by treating the getter and the setter as separate functions. Both search
 * names and matched points are built by concatenating the accessor results, getter first. A
 * missing accessor adds nothing, so a property without either accessor yields empty sequences.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Common.Util.Metadata.Navigation;
using JetBrains.Common.Util.SignatureTree;
using JetBrains.DotTrace.Features.SnapshotSelector.Selectors.DalAdapters;
using JetBrains.DotTrace.DalInterface.Timeline;
using JetBrains.ReSharper.Psi;
using JetBrains.Util;

namespace JetBrains.DotTrace.Ide.Core.Common.Navigation.ToSnapshot.NavigationAlgorithm
{
  public class PropertyNavigationAlgorithm : NavigationAlgorithmBase<IProperty>
  {
    public PropertyNavigationAlgorithm(INavigationInfoProviderMerged navigationInfoProvider) : base(
      navigationInfoProvider)
    {
    }

    protected override IEnumerable<string> GetSearchNamesImpl(IProperty element)
    {
      // Starts from an empty sequence so each present accessor can be appended. For example, with
      // both accessors of Count in Ns.List, it yields Ns.List.get_Count and Ns.List.set_Count if
      // the accessor short names are get_Count and set_Count.
      var searchNames = EmptyList<string>.Enumerable;
      if (element.Getter != null)
      {
        searchNames = searchNames.Concat(NavigationUtils.GetSearchNames(element.Getter));
      }

      if (element.Setter != null)
      {
        searchNames = searchNames.Concat(NavigationUtils.GetSearchNames(element.Setter));
      }

      return searchNames;
    }

    protected override IEnumerable<NavigationPoint> GetMatchedNavigationPoints(IProperty element,
      IEnumerable<INamespaceTreeNode> nodes)
    {
      // The ids are materialized once because both accessor queries enumerate them. Without this,
      // the node sequence would be evaluated twice.
      var fuids = nodes.Select(n => n.GetFuid()).ToList();
      var navigationPoints = EmptyList<NavigationPoint>.Enumerable;
      if (element.Getter != null)
      {
        navigationPoints = navigationPoints.Concat(NavigationUtils.GetMatchedNavigationPoints(element.Getter,
          NavigationInfoProvider, fuids));
      }

      if (element.Setter != null)
      {
        navigationPoints = navigationPoints.Concat(NavigationUtils.GetMatchedNavigationPoints(element.Setter,
          NavigationInfoProvider, fuids));
      }

      // The result is still lazy; the accessor matching runs only when the caller enumerates it.
      return navigationPoints;
    }
  }
}
