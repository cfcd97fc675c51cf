using System.Threading;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using JetBrains.Common.Util.DataPipes;
using JetBrains.DataFlow;

namespace DPA.Plugin.Interfaces.Services {
  /// <summary>The filtered issues split into those shown and those the user muted (kept in the storage).</summary>
  public interface IIssuesExcludeService {
    IDictionaryEvents<IssueId, Issue> ActualIssues { get; }
    IDictionaryEvents<IssueId, Issue> ExcludedIssues { get; }
    IDataProvider<ProcessingState> State { get; }

    void LoadMutedIssues(CancellationToken cancellationToken);
    void Exclude(IssueId issueId);
    void Include(IssueId issueId);
  }
}
