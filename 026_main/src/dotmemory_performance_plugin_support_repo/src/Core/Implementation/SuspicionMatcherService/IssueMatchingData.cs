/*
 * Carries the key used to match a suspicion to an issue: issue type, allocated type name, stack
 * trace and a precomputed matcher hash, plus an issue id filled in once the issue is stored or
 * loaded.
 */
using DPA.Plugin.Dal;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using StackTrace = DPA.Plugin.Model.StackTrace;

namespace DPA.Plugin.Implementation.SuspicionMatcherService
{
  public class IssueMatchingData
  {
    /// <summary>
    /// Computes the hash from the three fields, so stackTrace must not be null here.
    /// </summary>
    public IssueMatchingData(IssueType issueType, string allocatedTypeName, StackTrace stackTrace) :
      this(issueType, allocatedTypeName, stackTrace, IssueMatchingDataComparer.GetMatcherHash(issueType, allocatedTypeName, stackTrace))
    {
    }

    /// <summary>
    /// Takes a ready hash, so a caller can build a lookup key without the other fields; issue
    /// removal does this with a null name and trace.
    /// </summary>
    public IssueMatchingData(IssueType issueType, string allocatedTypeName, StackTrace stackTrace, IssueMatcherHash issueMatcherHash)
    {
      IssueType = issueType;
      AllocatedTypeName = allocatedTypeName;
      StackTrace = stackTrace;
      IssueMatcherHash = issueMatcherHash;
    }

    /// <summary>
    /// Settable because the id is known only after the issue is created in storage or loaded from
    /// it.
    /// </summary>
    public IssueId IssueId { get; set; }
    public IssueType IssueType { get; }
    public string AllocatedTypeName { get; }
    public StackTrace StackTrace { get; }

    public IssueMatcherHash IssueMatcherHash { get; }
  }
}
