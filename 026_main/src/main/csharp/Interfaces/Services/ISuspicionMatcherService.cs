/*
 * Reports new and already stored issues on two separate RuntimeIssue signals; RemoveIssue needs
 * both the matcher hash and the issue id.
 */
using DPA.Plugin.Dal;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using JetBrains.DataFlow;

namespace DPA.Plugin.Interfaces.Services {
  /// <summary>Matches the sessions' suspicions to the stored issues.</summary>
  public interface ISuspicionMatcherService {
    ISignal<RuntimeIssue> OnNewIssue { get; }
    ISignal<RuntimeIssue> OnExistingIssue { get; }

    void RemoveIssue(IssueMatcherHash issueMatcherHash, IssueId issueId);
  }
}
