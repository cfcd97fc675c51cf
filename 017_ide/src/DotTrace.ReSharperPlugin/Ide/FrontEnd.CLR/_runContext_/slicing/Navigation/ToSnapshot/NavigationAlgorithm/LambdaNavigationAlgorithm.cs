/*
 * Finds profiler call-tree entries that belong to a given anonymous method or lambda. The search
 * name is only the containing type's full CLR name. Matching then walks down to the leaf nodes and
 * checks each candidate's navigation info in this order: it must have no lambda enclosing method,
 * the containing type must match, the containing member must match, and the signature text must
 * match. Each match gets a synthetic name with a running index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Common.Util;
using JetBrains.Common.Util.Metadata.Navigation;
using JetBrains.Common.Util.Metadata.Navigation.ETW;
using JetBrains.Common.Util.Navigation;
using JetBrains.Common.Util.SignatureTree;
using JetBrains.DotTrace.Features.SnapshotSelector.Selectors.DalAdapters;
using JetBrains.DotTrace.DalInterface.Timeline;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.CSharp.DeclaredElements;
using JetBrains.Util;
using TimelineTypeNavigationInfo = JetBrains.Common.Util.Metadata.Navigation.ETW.TimelineTypeNavigationInfo;

namespace JetBrains.DotTrace.Ide.Core.Common.Navigation.ToSnapshot.NavigationAlgorithm
{
  public class LambdaNavigationAlgorithm : NavigationAlgorithmBase<IAnonymousMethod>
  {
    public LambdaNavigationAlgorithm(INavigationInfoProviderMerged navigationInfoProvider) : base(navigationInfoProvider)
    {
    }

    protected override IEnumerable<string> GetSearchNamesImpl(IAnonymousMethod element)
    {
      var type = element.GetContainingType();
      var memberName = element.GetContainingTypeMember();
      // The member is only checked for null here; the returned name is the type alone, so the
      // search covers the whole type.
      if (type == null || memberName == null) return EmptyList<string>.Instance;
      var typeName = type.GetFullClrName();
      return new[] {typeName};
    }

    protected override IEnumerable<NavigationPoint> GetMatchedNavigationPoints(IAnonymousMethod element,
      IEnumerable<INamespaceTreeNode> nodes)
    {
      // Only leaf nodes are candidates; inner namespace nodes are expanded into their children
      // first.
      var leaves = GetLeaves(nodes);
      var fuids = leaves.Select(l => l.GetFuid());
      var result = new List<NavigationPoint>();
      foreach (var fuid in fuids)
      {
        var navigationInfo = NavigationInfoProvider.GetNavigationInfo(fuid);
        if (MatchLambda(element, navigationInfo))
        {
          // The index is the number of earlier matches, so matches are numbered from zero in leaf
          // order. For example, in method Run of type Worker they are named Worker.Run.lambda_0,
          // Worker.Run.lambda_1, and so on.
          var number = result.Count;
          var name = CreateLambdaName(element, number);
          result.Add(new NavigationPoint(fuid, name));
        }
      }

      return result;
    }

    private static string CreateLambdaName(IAnonymousMethod element, int number)
    {
      return GetLambdaPrefixName(element) + ".lambda_" + number;
    }

    private static string GetLambdaPrefixName(IAnonymousMethod element)
    {
      var containingMember = element.GetContainingTypeMember();
      var containingType = element.GetContainingType();
      if (containingMember is IFunction)
      {
        // When the lambda sits inside a function, the name is prefixed with the type and that
        // function. For any other containing member, such as a field, only the type's short name
        // is used.
        return containingType.ShortName + "." + containingMember.ShortName;
      }

      return containingType.ShortName;
    }

    private static bool MatchLambda(IAnonymousMethod element, CallTreeNavigationInfo navigationInfo)
    {
      // Entries that carry a lambda enclosing method are rejected before any other check.
      if (navigationInfo.LambdaEnclosingMethod != null)
      {
        return false;
      }

      if (!MatchContainingType(element, navigationInfo))
      {
        return false;
      }

      if (!MatchContainingTypeMemberName(element, navigationInfo))
      {
        return false;
      }

      // The signature check runs last, after the cheaper type and member-name checks have already
      // passed.
      return MatchSignature(element, navigationInfo);
    }

    private static bool MatchSignature(IAnonymousMethod element, CallTreeNavigationInfo navigationInfo)
    {
      var typeNavigationInfoSignature = navigationInfo.Signature;
      var presenter = navigationInfo.SignaturePresenter;
      var elementString =
        presenter.GetPresentation(element.CreateMethodSignature(), null);
      // The lambda's signature is rendered with the entry's own presenter, so both strings are in
      // the same format. The comparison is then ordinal and case-sensitive.
      return elementString.Equals(typeNavigationInfoSignature);
    }

    private static bool MatchContainingTypeMemberName(IAnonymousMethod element, CallTreeNavigationInfo navigationInfo)
    {
      var containingTypeMember = element.GetContainingTypeMember();
      if (containingTypeMember == null)
      {
        return false;
      }

      // C# runs field initializers inside a constructor. A lambda in a static field therefore
      // matches .cctor, and a lambda in an instance field matches .ctor.
      if (containingTypeMember is IField field)
      {
        return CheckParentIsContructor(field, navigationInfo);
      }

      return containingTypeMember.ShortName.Equals(navigationInfo.TypeMemberName);
    }

    private static bool CheckParentIsContructor(IField element, CallTreeNavigationInfo navigationInfo)
    {
      var typeMemberName = navigationInfo.TypeMemberName;
      if (element.IsStatic && IsStaticConstructorName(typeMemberName))
      {
        return true;
      }

      if (!element.IsStatic && IsNonStaticConstructorName(typeMemberName))
      {
        return true;
      }

      return false;
    }

    private static bool IsStaticConstructorName(string typeMemberName)
    {
      return typeMemberName.Equals(".cctor");
    }

    private static bool IsNonStaticConstructorName(string typeMemberName)
    {
      return typeMemberName.Equals(".ctor");
    }

    private static bool MatchContainingType(IAnonymousMethod element, CallTreeNavigationInfo navigationInfo)
    {
      // The entry's type name, assembly and target framework are bundled so MatchType can compare
      // them with the code-model type.
      var typeNavigationInfo = new TimelineTypeNavigationInfo(navigationInfo.NavigationTypeFQN,
        navigationInfo.AssemblyNameInfo, navigationInfo.TargetFrameworkId);
      var type = element.GetContainingType();
      if (type == null)
      {
        return false;
      }

      return type.MatchType(typeNavigationInfo);
    }

    private static IEnumerable<INamespaceTreeNode> GetLeaves(IEnumerable<INamespaceTreeNode> nodes)
    {
      var result = new List<INamespaceTreeNode>();
      // A breadth-first walk over a queue. Leaves are collected in the order they are dequeued,
      // and non-leaf nodes add their children to the end of the queue.
      var enqueuedNodeChildren = new Queue<INamespaceTreeNode>(nodes);
      while (!enqueuedNodeChildren.IsEmpty())
      {
        var curChild = enqueuedNodeChildren.Dequeue();
        if (curChild.IsLeaf)
        {
          result.Add(curChild);
        }
        else
        {
          curChild.Children.ForEach(enqueuedNodeChildren.Enqueue);
        }
      }

      return result;
    }
  }
}
