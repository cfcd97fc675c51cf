/*
 * Tracks which issues the user has excluded and splits the filtered issue stream into an actual
 * set and an excluded set. LoadMutedIssues must run first: it reads the persisted excluded ids
 * from storage, records the highest one, and only then subscribes to the upstream filter service's
 * add/remove events. Each added issue is routed by its IsExcluded flag, or by the persisted ids
 * when the flag is unset. Exclude and Include move an issue between the two dictionaries and write
 * the change to storage.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DPA.Plugin.Dal.Storage;
using DPA.Plugin.Interfaces;
using DPA.Plugin.Interfaces.Services;
using DPA.Plugin.Model.Id;
using JetBrains;
using JetBrains.Annotations;
using JetBrains.Collections.Viewable;
using JetBrains.Common.Util;
using JetBrains.Common.Util.DataPipes;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace DPA.Plugin.Implementation
{
  [Obsolete]
  public class IssuesExcludeService : IIssuesExcludeService
  {
    private readonly Lifetime myLifetime;
    [NotNull] private readonly IIssuesFilterService myActualIssuesService;
    [NotNull] private readonly IIssueStorage myIssueStorage;
    /// <summary>
    /// Ids read from storage plus ids excluded since; Include removes an id here even when its
    /// issue is not currently loaded.
    /// </summary>
    private readonly HashSet<IssueId> myPersistedExcludedIssueIds = new HashSet<IssueId>();

    private readonly DictionaryEvents<IssueId, Model.Issue> myActualIssues;
    private readonly DictionaryEvents<IssueId, Model.Issue> myExcludedIssues;
    private static readonly ILogger ourLog = JetBrains.Util.Logging.Logger.GetLogger<IssuesExcludeService>();
    /// <summary>
    /// Upper bound of every id in the persisted set. Include never lowers it, so it stays a valid
    /// bound and lets OnIssueAdded skip the set lookup for newer ids.
    /// </summary>
    private IssueId myMaxIssueId;

    public IssuesExcludeService(Lifetime lifetime,
                                [NotNull] IIssuesFilterService issuesFilterService,
                                [NotNull] IIssueStorage issueStorage)
    {
      myLifetime = lifetime;
      myActualIssuesService = issuesFilterService ?? throw new ArgumentNullException(nameof(issuesFilterService));
      myIssueStorage = issueStorage ?? throw new ArgumentNullException(nameof(issueStorage));
      State = issuesFilterService.State;

      myActualIssues = new DictionaryEvents<IssueId, Model.Issue>(lifetime, "Not excluded issues");
      myExcludedIssues = new DictionaryEvents<IssueId, Model.Issue>(lifetime, "Excluded issues");
    }

    private void StartHandleIssues()
    {
      // The subscription lives for the service lifetime and reacts to every add and remove in the
      // upstream filtered issues.
      myActualIssuesService.ActualIssues.AddRemove.Advise(myLifetime, args =>
                                                                       {
                                                                         ourLog.Trace(
                                                                           "Advise {0}, Ack: {1}, IssueId: {2}",
                                                                           args.Action, args.IsAcknowledging,
                                                                           args.Value.Key);

                                                                         switch (args.Action)
                                                                         {
                                                                           case AddRemove.Add:
                                                                             OnIssueAdded(args.Value.Value);
                                                                             break;
                                                                           case AddRemove.Remove:
                                                                             OnIssueRemoved(args.Value.Value);
                                                                             break;
                                                                           default:
                                                                             throw new ArgumentOutOfRangeException();
                                                                         }
                                                                       });
    }

    /// <summary>
    /// On cancellation this returns before the maximum is stored and before StartHandleIssues, so
    /// no issue events are handled. Example: stored ids 3, 7, 5 give a maximum of 7.
    /// </summary>
    public void LoadMutedIssues(CancellationToken cancellationToken)
    {
      var cur = new IssueId(0);
      foreach (var issueId in myIssueStorage.GetExcludedIssues())
      {
        if (cancellationToken.IsCancellationRequested)
          return;

        if (cur < issueId)
          cur = issueId;
        myPersistedExcludedIssueIds.Add(issueId);
      }

      myMaxIssueId = cur;

      StartHandleIssues();
    }

    public void Exclude(IssueId issueId)
    {
      // Only issues currently in the actual set can be excluded; unknown or already excluded ids
      // are ignored.
      var issue = myActualIssues.GetValueSafe(issueId);
      if (issue == null)
        return;

      issue.IsExcluded = true;
      // Storage and the in-memory id set are updated before the dictionaries move, so any listener
      // reacting to the move sees the exclusion already recorded.
      myIssueStorage.ExcludeIssue(issue.IssueId);
      myPersistedExcludedIssueIds.Add(issue.IssueId);
      myActualIssues.Remove(issue.IssueId);
      myExcludedIssues.Add(issue.IssueId, issue);
      // Keeps the maximum bound valid for ids excluded after loading.
      if (myMaxIssueId < issue.IssueId)
        myMaxIssueId = issue.IssueId;
    }

    public void Include(IssueId issueId)
    {
      // The storage call is made only for ids that were persisted, so including a never-excluded
      // id does not touch storage.
      if (myPersistedExcludedIssueIds.Remove(issueId))
        myIssueStorage.UnexcludeIssue(issueId);

      // The issue moves back to the actual set only if it is currently held as excluded.
      var issue = myExcludedIssues.GetValueSafe(issueId);
      if (issue == null)
        return;

      issue.IsExcluded = false;
      myExcludedIssues.Remove(issue.IssueId);
      myActualIssues.Add(issue.IssueId, issue);
    }

    public IDictionaryEvents<IssueId, Model.Issue> ActualIssues => myActualIssues;

    public IDictionaryEvents<IssueId, Model.Issue> ExcludedIssues => myExcludedIssues;

    /// <summary>
    /// Forwarded unchanged from the upstream filter service.
    /// </summary>
    public IDataProvider<ProcessingState> State { get; }

    private void OnIssueRemoved(Model.Issue issue)
    {
      // Every issue passed through OnIssueAdded has its flag set, and the flag picks which
      // dictionary it is removed from.
      if (!issue.IsExcluded.HasValue)
        throw new InvalidOperationException();

      if (issue.IsExcluded.Value)
        myExcludedIssues.Remove(issue.IssueId);
      else
        myActualIssues.Remove(issue.IssueId);
    }

    private void OnIssueAdded(Model.Issue issue)
    {
      // An issue that already carries a flag keeps that decision.
      if (issue.IsExcluded.HasValue)
      {
        if (!issue.IsExcluded.Value)
        {
          myActualIssues.Add(issue.IssueId, issue);
          return;
        }
      }

      if (issue.IsExcluded.HasValue)
      {
        if (issue.IsExcluded.Value)
        {
          myExcludedIssues.Add(issue.IssueId, issue);
          return;
        }
      }

      // Ids above the maximum cannot be in the persisted set. Example: maximum 7, issue 9 goes
      // straight to the actual set.
      if (issue.IssueId > myMaxIssueId)
      {
        issue.IsExcluded = false;
        myActualIssues.Add(issue.IssueId, issue);
        return;
      }

      // For ids at or below the maximum the persisted set decides. Example: with 5 persisted and a
      // maximum of 7, issue 5 is excluded and issue 6 is actual.
      if (myPersistedExcludedIssueIds.Contains(issue.IssueId))
      {
        issue.IsExcluded = true;
        myExcludedIssues.Add(issue.IssueId, issue);
      }
      else
      {
        issue.IsExcluded = false;
        myActualIssues.Add(issue.IssueId, issue);
      }
    }
  }
}
