/*
 * Lists the kinds of allocation issue and maps each to the label shown to users.
 */
using System;

namespace DPA.Plugin.Model {
  public enum IssueType {
    Closure,
    Loh,
    TopSoh,
    LeakedAllocation
  }

  public static class IssueTypeEx {
    /// <summary>
    /// Any value outside the four members, such as (IssueType)9, throws; a new member needs a case
    /// here.
    /// </summary>
    public static string Present(this IssueType type) {
      switch (type) {
        case IssueType.Closure:
          return "Closure Object";
        case IssueType.Loh:
          return "Large Object Heap";
        case IssueType.TopSoh:
          return "Small Object Heap";
        case IssueType.LeakedAllocation:
          return "Leaked Allocation";
        default:
          throw new ArgumentOutOfRangeException(nameof(type), type, null);
      }
    }
  }
}
