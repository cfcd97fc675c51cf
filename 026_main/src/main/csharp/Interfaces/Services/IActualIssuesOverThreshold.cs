/*
 * Exposes a non-null observable dictionary of actual issues, with a data provider stating whether
 * it is Processing or Ready.
 */
using JetBrains.DataFlow;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using JetBrains.Annotations;
using JetBrains.Common.Util.DataPipes;

namespace DPA.Plugin.Interfaces.Services {
  public interface IActualIssuesOverThreshold {
    [NotNull]
    IDictionaryEvents<IssueId, Issue> ActualIssues { get; }
    IDataProvider<ProcessingState> State { get; }
  }
}
