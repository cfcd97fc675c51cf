using System.Threading;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using JetBrains.Annotations;
using JetBrains.Common.Util.DataPipes;
using JetBrains.DataFlow;

namespace DPA.Plugin.Interfaces.Services {
  /// <summary>The issues of the build configuration that are actual: found by a running session or kept in the archive.</summary>
  public interface IActualIssuesService {
    [NotNull]
    IDictionaryEvents<IssueId, Issue> ActualIssues { get; }
    IDataProvider<ProcessingState> State { get; }

    void LoadActualIssues(CancellationToken cancellationToken);
    void Outdate(IssueId issueId);
  }
}
