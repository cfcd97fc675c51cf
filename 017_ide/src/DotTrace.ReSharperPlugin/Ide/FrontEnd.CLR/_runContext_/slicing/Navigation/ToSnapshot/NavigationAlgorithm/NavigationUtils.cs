/*
 * Shared helpers that build search names for functions and filter function ids down to those whose
 * metadata matches a given function.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Common.Util.Goto;
using JetBrains.Common.Util.Metadata;
using JetBrains.Common.Util.Metadata.Navigation;
using JetBrains.Common.Util.Metadata.Navigation.ETW;
using JetBrains.Common.Util.Navigation;
using JetBrains.Common.Util.Navigation.Psi;
using JetBrains.DotTrace.Features.SnapshotSelector.Selectors.DalAdapters;
using JetBrains.ReSharper.Psi;
using JetBrains.Util;

namespace JetBrains.DotTrace.Ide.Core.Common.Navigation.ToSnapshot.NavigationAlgorithm
{
  public static class NavigationUtils
  {
    [CanBeNull]
    public static string GetSearchName([NotNull] IFunction function)
    {
      var type = function.GetContainingType();
      if (type == null)
      {
        return null;
      }

      var clrName = type.GetClrName();
      // For example, method Run of type Ns.Worker gives Ns.Worker.Run.
      return clrName.FullName + "." + function.ShortName;
    }

    [NotNull]
    public static IEnumerable<string> GetSearchNames([NotNull] IFunction function)
    {
      var searchName = GetSearchName(function);
      if (searchName == null)
      {
        // A function with no containing type yields no search names, not a null sequence.
        return EmptyList<string>.Instance;
      }

      return new[] {searchName};
    }

    public static IEnumerable<NavigationPoint> GetMatchedNavigationPoints(IFunction function,
      INavigationInfoProviderMerged navigationInfoProvider, IEnumerable<FunctionUIDm> fuids)
    {
      // The filtering is lazy: navigation info is fetched per id only as the result is enumerated,
      // and each enumeration fetches it again.
      foreach (var fuid in fuids)
      {
        var info = navigationInfoProvider.GetNavigationInfo(fuid);
        var methodInfo = new TimelineMethodNavigationInfo(info);
        if (function.MatchMethod(methodInfo))
        {
          // The point is named with the metadata's short type-member name, not the code-model
          // name.
          yield return new NavigationPoint(fuid, methodInfo.GetShortTypeMemberName());
        }
      }
    }
  }
}
