using System.Threading.Tasks;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using JetBrains.Common.Util.DataPipes;
using JetBrains.DataFlow;

namespace DPA.Plugin.Interfaces.Services {
  /// <summary>The issues to show, and whether they are final (no session running, nothing loading).</summary>
  public interface IReadyIssuesProvider {
    IDictionaryEvents<IssueId, Issue> ActualIssues { get; }
    IDataProvider<ProcessingState> State { get; }

    /// <summary>Marks the issue as fixed: it is gone until seen again.</summary>
    Task OutdateIssue(IssueId issueId);
  }
}
