/*
 * Collects actual issues in an observable dictionary. It takes both fresh and archived runtime
 * issues, reacts to finished sessions, and outdates issues by id.
 */
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using JetBrains.DataFlow;

namespace DPA.Plugin.Implementation.ActualIssuesService
{
  public interface IMerger
  {
    IDictionaryEvents<IssueId, Issue> ActualIssues { get; }

    void AddIssue(RuntimeIssue matchedIssue);
    void OnSessionFinished(SessionId sessionId);
    void AddArchivedIssue(RuntimeIssue matchedIssue);
    void OutdateIssue(IssueId issueId);
  }
}
