/*
 * Contract for matching a code element to snapshot data: one method yields the names to search
 * for, and the other filters the given namespace-tree nodes into navigation points; neither
 * returns null.
 */
using System.Collections.Generic;
using JetBrains.Common.Util.SignatureTree;
using JetBrains.ReSharper.Psi;
using JetBrains.Annotations;

namespace JetBrains.DotTrace.Ide.Core.Common.Navigation.ToSnapshot.NavigationAlgorithm
{
  public interface INavigationAlgorithm
  {
    [NotNull]
    IEnumerable<string> GetSearchNames(IDeclaredElement declaredElement);

    [NotNull]
    IEnumerable<NavigationPoint> GetMatchedNavigationPoints(IDeclaredElement declaredElement, IEnumerable<INamespaceTreeNode> nodes);
  }
}
