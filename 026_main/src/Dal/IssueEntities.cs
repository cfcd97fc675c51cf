using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;

namespace DPA.Plugin.Dal
{
  // What IssueStorage persists: an issue, found again by the hash of what makes it the same issue.

  public readonly record struct Issue
  {
    public readonly IssueType Type;
    public readonly OccurrenceId LastOccurrenceId;
    public readonly StackTraceId StacktraceId;
    public readonly IssueMatcherHash IssueMatcherHash;
    /// <summary>the allocated type</summary>
    public readonly StringId TypeName;

    public Issue(IssueType type, OccurrenceId lastOccurrenceId, StackTraceId stacktraceId, IssueMatcherHash issueMatcherHash, StringId typeName)
    {
      Type = type;
      LastOccurrenceId = lastOccurrenceId;
      StacktraceId = stacktraceId;
      IssueMatcherHash = issueMatcherHash;
      TypeName = typeName;
    }
  }

  /// <summary>The hash of an issue's type, allocated type and stack trace; its hash code is the hash itself.</summary>
  public readonly record struct IssueMatcherHash
  {
    public readonly int Value;

    public IssueMatcherHash(int value)
    {
      Value = value;
    }

    public override int GetHashCode() => Value;

    public override string ToString() => Value.ToString("X8");
  }
}
