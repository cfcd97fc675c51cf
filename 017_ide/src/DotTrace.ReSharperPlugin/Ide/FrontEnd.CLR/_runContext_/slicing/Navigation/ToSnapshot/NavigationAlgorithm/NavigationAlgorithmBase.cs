/*
 * Generic base for navigation algorithms that handle one kind of declared element. The public
 * interface methods cast the incoming element to T and forward it to the abstract implementations.
 * Subclasses use the shared navigation info provider to look up metadata for function ids.
 */
using System.Collections.Generic;
using JetBrains.Common.Util.SignatureTree;
using JetBrains.DotTrace.Features.SnapshotSelector.Selectors.DalAdapters;
using JetBrains.ReSharper.Psi;

namespace JetBrains.DotTrace.Ide.Core.Common.Navigation.ToSnapshot.NavigationAlgorithm
{
  public abstract class NavigationAlgorithmBase<T> : INavigationAlgorithm
  {
    protected NavigationAlgorithmBase(INavigationInfoProviderMerged navigationInfoProvider)
    {
      NavigationInfoProvider = navigationInfoProvider;
    }

    protected abstract IEnumerable<string> GetSearchNamesImpl(T element);

    protected abstract IEnumerable<NavigationPoint> GetMatchedNavigationPoints(T element,
      IEnumerable<INamespaceTreeNode> nodes);

    protected INavigationInfoProviderMerged NavigationInfoProvider { get; }

    public IEnumerable<string> GetSearchNames(IDeclaredElement declaredElement)
    {
      // A declared element that is not a T throws InvalidCastException. Callers must pick the
      // algorithm that matches the element's kind.
      return GetSearchNamesImpl((T) declaredElement);
    }

    public IEnumerable<NavigationPoint> GetMatchedNavigationPoints(IDeclaredElement declaredElement,
      IEnumerable<INamespaceTreeNode> nodes)
    {
      return GetMatchedNavigationPoints((T) declaredElement, nodes);
    }
  }
}
