/*
 * Keeps archived issues. Issues can be added and removed, a signal fires with outdated issue ids,
 * and the archive loads as a cancellable sequence of issue ids.
 */
using System.Collections.Generic;
using System.Threading;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using JetBrains.DataFlow;

namespace DPA.Plugin.Implementation.ActualIssuesService
{
  public interface IIssuesArchive
  {
    ISignal<IssueId> OnIssueOutdated { get; }

    void AddIssue(RuntimeIssue matchedIssue);
    void RemoveIssue(IssueId issueId);

    IEnumerable<IssueId> LoadArchive(CancellationToken cancellationToken);
  }
}
