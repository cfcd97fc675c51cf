/*
 * Exposes actual issues as an observable dictionary, with a state provider telling whether they
 * are still Processing or Ready.
 */
using JetBrains.DataFlow;
using DPA.Plugin.Interfaces;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using JetBrains.Common.Util.DataPipes;

namespace DPA.Plugin.Implementation {
  public interface IIssuesFilterService
  {
    IDictionaryEvents<IssueId, Issue> ActualIssues { get; }
    IDataProvider<ProcessingState> State { get; }
  }
}
