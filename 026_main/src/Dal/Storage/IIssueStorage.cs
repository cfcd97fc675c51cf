/*
 * Stores issues by IssueId and groups them under an IssueMatcherHash. GetIssues returns every id
 * and issue pair for one hash, and a separate excluded set is kept through ExcludeIssue and
 * UnexcludeIssue.
 */
using System.Collections.Generic;
using JetBrains.Application.PersistentMap;
using DPA.Plugin.Model.Id;

namespace DPA.Plugin.Dal.Storage {
  public interface IIssueStorage {
    IssueId CreateIssue(Issue issue);
    void UpdateIssueOccurrence(IssueId issueId, OccurrenceId newOccurrenceId, StackTraceId stacktraceId);
    KeyValuePair<IssueId, Issue>[] GetIssues(IssueMatcherHash hash);
    /// <summary>
    /// RemoveIssue takes both the matcher hash and the id, so the caller must know which hash group
    /// the issue sits in.
    /// </summary>
    void RemoveIssue(IssueMatcherHash issueMatcherHash, IssueId issueId);
    Issue GetIssue(IssueId issue);
    void ExcludeIssue(IssueId issueId);
    void UnexcludeIssue(IssueId issueId);
    ICollection<IssueId> GetExcludedIssues();
    IKeyValueEnumerator<IssueId, Issue> GetIssuesEnumerator();
    void LogStatistics();
  }
}
