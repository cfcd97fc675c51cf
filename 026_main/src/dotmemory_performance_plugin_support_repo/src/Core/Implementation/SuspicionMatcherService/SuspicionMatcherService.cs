/*
 * Turns suspicions raised by sessions into stored issues. Each suspicion's stack trace is
 * persisted and wrapped in a matching key, which is looked up in an in-memory cache of issue ids.
 * On a miss, the cache is filled with every stored issue sharing the key's matcher hash and
 * checked again. Still-unmatched suspicions create a new issue and fire OnNewIssue; matched ones
 * record an occurrence on the existing issue and fire OnExistingIssue. RemoveIssue evicts a cache
 * entry by hash and id.
 */
using System;
using System.Collections.Generic;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;

using DPA.Plugin.Dal.Storage;
using DPA.Plugin.Interfaces;
using DPA.Plugin.Interfaces.Services;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using DPA.Plugin.Model.Runtime;

using DPA.Plugin.Implementation.Inspector.Inspections;

using JetBrains.Annotations;
using JetBrains.Collections;


namespace DPA.Plugin.Implementation.SuspicionMatcherService
{
  [UsedImplicitly]
  public class SuspicionMatcherService : ISuspicionMatcherService
  {
    private readonly IIssueStorage myIssueStorage;
    private readonly IssuePersistenceHelper myIssuePersistenceHelper;

    /// <summary>
    /// Uses the custom comparer, so lookups go through the matcher hash plus field or id equality
    /// rather than reference identity.
    /// </summary>
    private readonly Dictionary<IssueMatchingData, IssueId> myIssues = new Dictionary<IssueMatchingData, IssueId>(new IssueMatchingDataComparer());

    public ISignal<RuntimeIssue> OnExistingIssue { get; } = new Signal<RuntimeIssue>("SuspicionMatcherService.OnExistingIssue");
    public ISignal<RuntimeIssue> OnNewIssue { get; } = new Signal<RuntimeIssue>("SuspicionMatcherService.OnNewIssue");

    public SuspicionMatcherService(Lifetime lifetime, [NotNull] IIssueStorage issueStorage, [NotNull] ISessionsControllerFacade sessionsControllerFacade, [NotNull] IssuePersistenceHelper issuePersistenceHelper)
    {
      myIssueStorage = issueStorage ?? throw new ArgumentNullException(nameof(issueStorage));
      myIssuePersistenceHelper = issuePersistenceHelper ?? throw new ArgumentNullException(nameof(issuePersistenceHelper));

      // Binds each session's suspicion handler to the per-session lifetime that ForEachItem
      // supplies.
      sessionsControllerFacade.Sessions.ForEachItem(lifetime, (sessionAliveLifetime, session) => session.OnSuspicion.Advise(sessionAliveLifetime, suspicion => { HandleSuspicion(suspicion, session); }));
    }

    private void HandleSuspicion(Suspicion suspicion, ISession session)
    {
      var stackTrace = myIssuePersistenceHelper.PersistStackTrace(suspicion.RuntimeStackTrace);
      var issueData = new IssueMatchingData(suspicion.IssueType, suspicion.AllocatedTypeName, stackTrace);

      // On a cache miss, pulls every stored issue in the same hash bucket into the cache before
      // deciding whether the issue is new. The id found here is not used; the second lookup below
      // decides.
      if (!myIssues.TryGetValue(issueData, out var issueId))
      {
        LoadSuspicions(issueData.IssueMatcherHash);
      }

      var sessionId = session.Id;
      var sessionInfo = session.Info;

      // A miss here, after loading, means no stored or cached issue matches this suspicion.
      if (!myIssues.TryGetValue(issueData, out issueId))
      {
        var occurrence = CreateOccurrence(suspicion, sessionInfo);

        var issue = myIssuePersistenceHelper.GetDalIssue(issueData, occurrence, suspicion.AllocatedTypeName);
        
        // Storage assigns the id, which is copied into the key before caching so that the
        // comparer's id shortcut works for later removal.
        issueId = myIssueStorage.CreateIssue(issue);

        issueData.IssueId = issueId;

        // Add cannot meet a duplicate here because the lookup just failed.
        myIssues.Add(issueData, issueId);
        // Fires only after the issue is stored, so handlers receive a real issue id.
        OnNewIssue.Fire(CreateMatchedIssue(suspicion, stackTrace, sessionId, issueId, occurrence));

      }
      else
      {
        var occurrence = CreateOccurrence(suspicion, sessionInfo);
        // Links the newly persisted occurrence and stack trace to the existing issue.
        myIssueStorage.UpdateIssueOccurrence(issueId, occurrence.Id, stackTrace.Id);

        OnExistingIssue.Fire(CreateMatchedIssue(suspicion, stackTrace, sessionId, issueId, occurrence));
      }
    }

    [NotNull]
    private static RuntimeIssue CreateMatchedIssue(Suspicion suspicion, StackTrace stackTrace, SessionId sessionId, IssueId issueId, Occurrence occurrence)
    {
      return new RuntimeIssue(sessionId, issueId,
                              suspicion.IssueType, stackTrace, suspicion.RuntimeStackTrace, suspicion.AllocatedTypeName, occurrence);
    }

    private void LoadSuspicions(DPA.Plugin.Dal.IssueMatcherHash hash)
    {
      var loadedIssues = myIssueStorage.GetIssues(hash);
      // A null result leaves the cache unchanged.
      if (loadedIssues != null)
      {
        foreach (var (issueId, dalIssue) in loadedIssues)
        {
          var issueMatchingData = myIssuePersistenceHelper.LoadIssueMatchingData(dalIssue);
          issueMatchingData.IssueId = issueId;

          // Skips keys already cached, since Dictionary.Add throws on a duplicate key.
          if (!myIssues.ContainsKey(issueMatchingData))
          {
            myIssues.Add(issueMatchingData, issueId);
          }
        }
      }
    }

    [NotNull]
    private Occurrence CreateOccurrence(Suspicion suspicion, SessionInfo sessionInfo)
    {
      // The occurrence starts with an empty id, and the instance returned by the helper is the one
      // used afterwards.
      return myIssuePersistenceHelper.PersistOccurrence(new Occurrence(OccurrenceId.Empty, suspicion.TotalAmount, sessionInfo));
    }

    public void RemoveIssue(DPA.Plugin.Dal.IssueMatcherHash issueMatcherHash, IssueId issueId)
    {
      // The placeholder type and null fields are never compared: the stored hash selects the
      // bucket and the matching non-empty id makes Equals succeed.
      var issueMatchingData = new IssueMatchingData(IssueType.LeakedAllocation, null, null, issueMatcherHash) { IssueId = issueId };
      myIssues.Remove(issueMatchingData);
    }
  }
}
