/*
 * Defines equality for issue matching keys. Equal non-empty issue ids match outright; otherwise
 * type, allocated type name and stack trace must all agree. Hashing reads only the stored matcher
 * hash.
 */
using System.Collections.Generic;

using DPA.Plugin.Dal;
using DPA.Plugin.Model;
using DPA.Plugin.Util;
using StackTrace = DPA.Plugin.Model.StackTrace;

namespace DPA.Plugin.Implementation.SuspicionMatcherService
{
  internal struct IssueMatchingDataComparer : IEqualityComparer<IssueMatchingData>
  {
    private static readonly StackTraceComparer ourStackTraceComparer = new StackTraceComparer();

    public bool Equals(IssueMatchingData l, IssueMatchingData r)
    {
      // The dictionary buckets by hash first, so this shortcut finds an entry only when the probe
      // also carries the stored hash.
      if (!l.IssueId.IsEmpty && l.IssueId == r.IssueId)
        return true;

      if (l.IssueType != r.IssueType) return false;
      if (l.AllocatedTypeName != r.AllocatedTypeName) return false;

      return ourStackTraceComparer.Equals(l.StackTrace, r.StackTrace);
    }

    public static IssueMatcherHash GetMatcherHash(IssueType issueType, string allocatedTypeName, StackTrace stackTrace)
    {
      // Combines the type, the string hash of the name and the stack trace hash. These are the
      // fields Equals compares, so keys that compare equal on fields also hash alike.
      return new IssueMatcherHash(HashEx.AddHash(HashEx.AddHash((int)issueType, HashEx.ComputeStringHash(allocatedTypeName)), StackTraceComparer.GetMatcherHash(stackTrace)));
    }

    public int GetHashCode(IssueMatchingData issueMatchingData)
    {
      return issueMatchingData.IssueMatcherHash.GetHashCode();
    }
  }
}
