/*
 * Represents a found allocation issue: its id and type, the allocated type name, one occurrence
 * and a stack trace, plus an exclusion flag left null until set. A copy constructor swaps in a new
 * occurrence and trace while keeping identity, and IdComparer treats issues as equal by IssueId.
 */
using DPA.Plugin.Model.Id;
using System.Collections.Generic;

namespace DPA.Plugin.Model {
  public class Issue {
    public string AllocatedTypeName { get; }

    public IssueId IssueId { get; }
    public IssueType Type { get; }
    public StackTrace StackTrace { get; }
    public Occurrence Occurrence { get; }
    public bool? IsExcluded { get; set; }

    public Issue(IssueId issueId, IssueType type, string allocatedTypeName, Occurrence occurrence, StackTrace stacktrace) {
      AllocatedTypeName = allocatedTypeName;
      IssueId = issueId;
      Type = type;
      StackTrace = stacktrace;
      Occurrence = occurrence;
      IsExcluded = null;
    }


    /// <summary>
    /// Keeps IssueId, Type, IsExcluded and AllocatedTypeName from the source issue; only the
    /// occurrence and stack trace are replaced.
    /// </summary>
    public Issue(Issue issue, Occurrence newOccurrence, StackTrace newStackTrace) {
      IssueId = issue.IssueId;
      Type = issue.Type;
      IsExcluded = issue.IsExcluded;
      AllocatedTypeName = issue.AllocatedTypeName;
      StackTrace = newStackTrace;
      Occurrence = newOccurrence;
    }

    public override string ToString() => $"Id: {IssueId}, IssueType: {Type}";

    /// <summary>
    /// Equal when the same reference, or both non-null with the same runtime type and IssueId; the
    /// hash uses IssueId alone so it agrees with Equals.
    /// </summary>
    private sealed class IssueIdEqualityComparer : IEqualityComparer<Issue> {
      public bool Equals(Issue x, Issue y) {
        if (ReferenceEquals(x, y)) return true;
        if (ReferenceEquals(x, null)) return false;
        if (ReferenceEquals(y, null)) return false;
        if (x.GetType() != y.GetType()) return false;
        return x.IssueId.Equals(y.IssueId);
      }

      public int GetHashCode(Issue obj) => obj.IssueId.GetHashCode();
    }

    public static IEqualityComparer<Issue> IdComparer { get; } = new IssueIdEqualityComparer();
  }
}
