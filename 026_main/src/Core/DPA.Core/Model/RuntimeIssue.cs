/*
 * Joins an issue's data with the session it belongs to and a runtime stack trace, alongside the
 * stored stack trace and occurrence.
 */
using System;
using DPA.Plugin.Model.Id;

namespace DPA.Plugin.Model {
  public class RuntimeIssue {
    public SessionId SessionId { get; }
    public IssueId IssueId { get; }
    public IssueType Type { get; }
    public StackTrace StackTrace { get; }
    public Runtime.RuntimeStackTrace RuntimeStackTrace { get; }
    public string AllocatedTypeName { get; }
    public Occurrence Occurrence { get; }

    public RuntimeIssue(
      SessionId sessionId,
      IssueId issueId,
      IssueType type,
      StackTrace stackTrace,
      Runtime.RuntimeStackTrace runtimeStackTrace,
      string allocatedTypeName,
      Occurrence occurrence) {
      SessionId = sessionId;
      IssueId = issueId;
      Type = type;
      StackTrace = stackTrace;
      Occurrence = occurrence;
      RuntimeStackTrace = runtimeStackTrace;
      AllocatedTypeName = allocatedTypeName;
    }

    /// <summary>
    /// Copies id, type, stack trace, occurrence and allocated type name from the issue; its
    /// IsExcluded flag is not carried, and the session id comes from the caller, not from the
    /// occurrence.
    /// </summary>
    public RuntimeIssue(
      SessionId sessionId,
      Issue issue,
      Runtime.RuntimeStackTrace runtimeStackTrace) {
      SessionId = sessionId;
      RuntimeStackTrace = runtimeStackTrace;
      AllocatedTypeName = issue.AllocatedTypeName;
      IssueId = issue.IssueId;
      Type = issue.Type;
      StackTrace = issue.StackTrace;
      Occurrence = issue.Occurrence;
    }
  }
}
