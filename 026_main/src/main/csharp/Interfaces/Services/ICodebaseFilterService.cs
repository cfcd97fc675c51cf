using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using JetBrains.Annotations;
using JetBrains.Common.Util.DataPipes;
using JetBrains.DataFlow;

namespace DPA.Plugin.Interfaces.Services
{
  /// <summary>The ready issues less those that the code's suppression attributes hide.</summary>
  public interface ICodebaseFilterService
  {
    [NotNull] IDictionaryEvents<IssueId, Issue> ActiveIssues { get; }
    [NotNull] IDataProvider<ProcessingState> State { get; }
    /// <summary>Filters the ready issues anew (the suppression attributes have changed).</summary>
    void Reanalyze();
  }
}
