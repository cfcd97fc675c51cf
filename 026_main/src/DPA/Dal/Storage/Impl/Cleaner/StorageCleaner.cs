/*
 * Prunes the issue, suspicion, metadata and archive stores by mark and sweep. Clean first walks
 * every issue, deleting stale or surplus ones and recording which sessions, occurrences and stack
 * traces the kept issues still use. Each later pass sweeps one store through a cleaning enumerator
 * whose predicate selects keys outside an alive set, and while walking the kept entries it
 * collects the IDs they reference for the next pass. The chain runs from stack traces to frames,
 * from frames to methods and sequence points, from methods to modules and name parts, and from
 * sequence points to documents, so the order of calls matters. A final pass keeps archive method
 * and module instances that active issues still reach.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using DPA.Plugin.Util;
using DPA.Plugin.Interfaces;
using DPA.Plugin.Interfaces.Services;
using JetBrains.Annotations;
using JetBrains.Util;

namespace DPA.Plugin.Dal.Storage.Impl.Cleaner
{
  [UsedImplicitly]
  public class StorageCleaner : IStorageCleaner
  {
    [NotNull] private readonly IStorageCleanerConstants myStorageCleanerConstants;
    private readonly IIssueStorage myIssueStorage;
    private readonly IOutdaterArchiveStorage myOutdaterArchiveStorage;
    private readonly ISuspicionStorage mySuspicionStorage;
    [NotNull] private readonly IMetadataStorage myMetadataStorage;
    [NotNull] private readonly IInspectingRelevanceThreshold myInspectingRelevanceThreshold;
    /// <summary>
    /// Supplies the issues treated as actual and is told to outdate any actual issue that gets
    /// evicted.
    /// </summary>
    [NotNull] private readonly IActualIssuesService myActualIssuesService;
    [NotNull] private readonly ISuspicionMatcherService mySuspicionMatcherService;

    public StorageCleaner(
      [NotNull] IStorageCleanerConstants storageCleanerConstants,
      [NotNull] IIssueStorage issueStorage,
      [NotNull] IOutdaterArchiveStorage outdaterArchiveStorage,
      [NotNull] ISuspicionStorage suspicionStorage,
      [NotNull] IMetadataStorage metadataStorage,
      [NotNull] IInspectingRelevanceThreshold inspectingRelevanceThreshold,
      [NotNull] IActualIssuesService actualIssuesService,
      [NotNull] ISuspicionMatcherService suspicionMatcherService)
    {
      myStorageCleanerConstants = storageCleanerConstants ?? throw new ArgumentNullException(nameof(storageCleanerConstants));
      myIssueStorage = issueStorage ?? throw new ArgumentNullException(nameof(issueStorage));
      myOutdaterArchiveStorage = outdaterArchiveStorage ?? throw new ArgumentNullException(nameof(outdaterArchiveStorage));
      mySuspicionStorage = suspicionStorage ?? throw new ArgumentNullException(nameof(suspicionStorage));
      myMetadataStorage = metadataStorage ?? throw new ArgumentNullException(nameof(metadataStorage));
      myInspectingRelevanceThreshold = inspectingRelevanceThreshold ?? throw new ArgumentNullException(nameof(inspectingRelevanceThreshold));
      myActualIssuesService = actualIssuesService ?? throw new ArgumentNullException(nameof(actualIssuesService));
      mySuspicionMatcherService = suspicionMatcherService ?? throw new ArgumentNullException(nameof(suspicionMatcherService));
    }

    /// <summary>
    /// Returns true only when every pass ran. It returns false on cancellation at a checkpoint or
    /// when the trace store is too small to sweep, and by then issues may already have been
    /// removed.
    /// </summary>
    public bool Clean(CancellationToken cancellationToken)
    {
      // Clean issues and find alive suspicions and sessions
      // Clean suspicions without alive issues
      CleanIssues(cancellationToken, out var aliveSessions, out var aliveSuspicions, out var aliveStackTraces);

      // CleanIssues returns mid-loop on cancellation, which leaves its alive sets incomplete.
      // Sweeping with those sets would delete data still in use, so this check must come straight
      // after it.
      if (cancellationToken.IsCancellationRequested)
      {
        return false;
      }

      // Sweeping goes on only when the stored trace count reaches the alive count times the
      // factor. With factor 2 and 500 alive traces, 900 stored gives 900 < 1000, so the method
      // stops here; 1000 stored goes on.
      if (mySuspicionStorage.StackTraces.Count < aliveStackTraces.Count * myStorageCleanerConstants.StackTraceCleanFactor)
      {
        return false;
      }

      CleanSuspicions(aliveSuspicions);

      // Clean stack traces associated with dead suspicions
      // Clean stack frames associated with dead stack traces and remove stack frames
      // Clean sequence points and methods associated with dead stack frames
      // Clean documents associated with dead sequence points
      CleanStackTraces(aliveStackTraces, out var aliveStackFrames);
      // Must run after CleanStackTraces, because aliveStackFrames holds only the frames of traces
      // that were kept.
      CleanStackFrames(aliveStackFrames, out var aliveSequencePoints, out var aliveMethod);

      if (cancellationToken.IsCancellationRequested)
      {
        return false;
      }

      // Methods feed modules and name parts, and sequence points feed documents. Each sweep needs
      // the alive set from the pass before it, so swapping two dependent calls would delete
      // records that are still referenced.
      CleanMethods(aliveMethod, out var aliveModules, out var aliveMethodNameParts);
      CleanModules(aliveModules);
      CleanMethodNameParts(aliveMethodNameParts);
      CleanSequencePoints(aliveSequencePoints, out var aliveDocuments);
      CleanDocuments(aliveDocuments);


      if (cancellationToken.IsCancellationRequested)
      {
        return false;
      }


      // This pass uses none of the alive sets above; it derives its own from the archive's active
      // issues.
      CleanOutdaterArchiveStorage();

      return true;
    }


    private void CleanOutdaterArchiveStorage()
    {
      var aliveMethodInstances = new HashSet<MethodInstanceId>();
      // Each active issue maps to the method instance IDs it uses, and all of them are kept.
      foreach (var issueMethodInstances in myOutdaterArchiveStorage.EnumerateActiveIssues())
      {
        aliveMethodInstances.AddRange(issueMethodInstances.Value);
      }

      CleanMethodInstances(aliveMethodInstances, out var aliveModuleInstances);
      CleanModuleInstances(aliveModuleInstances);
    }

    private void CleanModuleInstances(HashSet<ModuleInstanceId> aliveModuleInstances)
    {
      // The loop body is empty because only advancing the enumerator to its end matters; that walk
      // carries the cleaning pass over every entry.
      using (var enumerator = myOutdaterArchiveStorage.GetModuleInstanceCleaningEnumerator(f => !aliveModuleInstances.Contains(f)))
      {
        while (enumerator.MoveNext())
        {
        }
      }
    }

    private void CleanMethodInstances(HashSet<MethodInstanceId> aliveMethodInstances, out HashSet<ModuleInstanceId> aliveModuleInstances)
    {
      aliveModuleInstances = new HashSet<ModuleInstanceId>();
      using (var enumerator = myOutdaterArchiveStorage.GetMethodInstanceCleaningEnumerator(f => !aliveMethodInstances.Contains(f)))
      {
        while (enumerator.MoveNext())
        {
          // The enumerator visits kept and swept keys alike, so only kept keys contribute their
          // module instance.
          if (aliveMethodInstances.Contains(enumerator.CurrentKey))
          {
            aliveModuleInstances.Add(enumerator.CurrentValue.ModuleInstanceId);
          }
        }
      }
    }

    private void CleanMethodNameParts(HashSet<MethodNamePartsId> aliveMethodNameParts)
    {
      using (var enumerator = myMetadataStorage.MethodNameParts.GetCleaningEnumerator(f => !aliveMethodNameParts.Contains(f)))
      {
        while (enumerator.MoveNext())
        {
        }
      }
    }

    private void CleanModules(HashSet<ModuleId> aliveModules)
    {
      using (var enumerator = myMetadataStorage.Modules.GetCleaningEnumerator(f => !aliveModules.Contains(f)))
      {
        while (enumerator.MoveNext())
        {
        }
      }
    }

    private void CleanMethods(
      HashSet<MethodId> aliveMethods,
      out HashSet<ModuleId> aliveModules,
      out HashSet<MethodNamePartsId> aliveMethodNameParts)
    {
      aliveModules = new HashSet<ModuleId>();
      aliveMethodNameParts = new HashSet<MethodNamePartsId>();
      using (var enumerator = myMetadataStorage.Methods.GetCleaningEnumerator(f => !aliveMethods.Contains(f)))
      {
        while (enumerator.MoveNext())
        {
          // The module and name parts of each kept method are recorded so the next two sweeps keep
          // them.
          if (aliveMethods.Contains(enumerator.CurrentKey))
          {
            aliveModules.Add(enumerator.CurrentValue.ModuleId);
            aliveMethodNameParts.Add(enumerator.CurrentValue.NamePartsId);
          }
        }
      }
    }

    private void CleanDocuments(HashSet<DocumentId> aliveDocuments)
    {
      using (var enumerator = myMetadataStorage.Documents.GetCleaningEnumerator(f => !aliveDocuments.Contains(f)))
      {
        while (enumerator.MoveNext())
        {
        }
      }
    }

    private void CleanSequencePoints(HashSet<SequencePointId> aliveSequencePoints, out HashSet<DocumentId> aliveDocuments)
    {
      aliveDocuments = new HashSet<DocumentId>();
      using (var enumerator = myMetadataStorage.SequencePoints.GetCleaningEnumerator(f => !aliveSequencePoints.Contains(f)))
      {
        while (enumerator.MoveNext())
        {
          if (aliveSequencePoints.Contains(enumerator.CurrentKey))
          {
            aliveDocuments.Add(enumerator.CurrentValue.DocumentId);
          }
        }
      }
    }

    private void CleanStackFrames(
      HashSet<StackFrameId> aliveStackFrames,
      out HashSet<SequencePointId> aliveSequencePoints,
      out HashSet<MethodId> aliveMethod)
    {
      aliveSequencePoints = new HashSet<SequencePointId>();
      aliveMethod = new HashSet<MethodId>();

      using (var enumerator = mySuspicionStorage.StackFrames.GetCleaningEnumerator(f => !aliveStackFrames.Contains(f)))
      {
        while (enumerator.MoveNext())
        {
          // Frames outside the alive set are skipped, so their sequence points and methods are not
          // marked alive.
          if (!aliveStackFrames.Contains(enumerator.CurrentKey))
          {
            continue;
          }

          aliveSequencePoints.Add(enumerator.CurrentValue.SequencePointId);
          aliveMethod.Add(enumerator.CurrentValue.MethodId);
        }
      }
    }

    private void CleanStackTraces(HashSet<StackTraceId> aliveStackTraces, out HashSet<StackFrameId> aliveStackFrames)
    {
      aliveStackFrames = new HashSet<StackFrameId>();
      using (var enumerator = mySuspicionStorage.StackTraces.GetCleaningEnumerator(f => !aliveStackTraces.Contains(f)))
      {
        while (enumerator.MoveNext())
        {
          if (aliveStackTraces.Contains(enumerator.CurrentKey))
          {
            // Every frame of a kept trace becomes alive, and the set records a frame shared by
            // several traces only once.
            aliveStackFrames.AddRange(enumerator.CurrentValue.StackFrames);
          }
        }
      }
    }

    private void CleanSessions(HashSet<SessionId> aliveSessions)
    {
      using (var enumerator = mySuspicionStorage.Sessions.GetCleaningEnumerator(f => !aliveSessions.Contains(f)))
      {
        while (enumerator.MoveNext())
        {
        }
      }
    }

    private void CleanSuspicions(HashSet<OccurrenceId> aliveSuspicions)
    {
      using (var enumerator = mySuspicionStorage.Occurrences.GetCleaningEnumerator(f => !aliveSuspicions.Contains(f)))
      {
        while (enumerator.MoveNext())
        {
        }
      }
    }

    private void CleanIssues(
      CancellationToken cancellationToken,
      out HashSet<SessionId> aliveSessions,
      out HashSet<OccurrenceId> aliveSuspicions,
      out HashSet<StackTraceId> aliveStackTraces)
    {
      aliveSessions = new HashSet<SessionId>();
      aliveSuspicions = new HashSet<OccurrenceId>();
      aliveStackTraces = new HashSet<StackTraceId>();

      // The cutoff is computed once, so every issue is judged against the same instant. With a
      // 15-day timeout, a session that started 20 days ago falls at or before it.
      var now = DateTime.UtcNow;
      var outdateTime = now - myStorageCleanerConstants.OutdatedIssuesStoreTimeout;

      // Holds not-actual issues that are still within the timeout, ranked by last occurrence ID.
      // Any candidate that Add hands back is removed outright.
      var inActualRemoveCandidate = new LimitedCountContainer<InActualIssueRemoveCandidate>(
        myStorageCleanerConstants.MaxOutdatedIssuesCount,
        (l, r) => r.Issue.LastOccurrenceId.CompareTo(l.Issue.LastOccurrenceId));

      var allocationTotalAmountThresholds = myInspectingRelevanceThreshold.GetAllocationTotalAmountThresholds();
      var actualIssueRemoveCandidates = new Dictionary<IssueType, LimitedCountContainer<ActualIssueRemoveCandidate>>();
      // The copy is taken before the loop, so Outdate calls made during the loop do not change
      // which branch later issues take.
      var oldActualIssues = new HashSet<IssueId>(myActualIssuesService.ActualIssues.Keys);
      using (var enumerator = myIssueStorage.GetIssuesEnumerator())
      {
        while (enumerator.MoveNext())
        {
          // Returning here leaves the alive sets partial, and Clean relies on its own cancellation
          // check to stop before sweeping.
          if (cancellationToken.IsCancellationRequested)
          {
            return;
          }

          var issueId = enumerator.CurrentKey;
          var issue = enumerator.CurrentValue;
          var occurrence = mySuspicionStorage.Occurrences.Load(issue.LastOccurrenceId);
          if (oldActualIssues.Contains(issueId))
          {
            // Actual issues whose last occurrence reaches their type's threshold are kept with no
            // count limit.
            if (occurrence.TotalAmount >= allocationTotalAmountThresholds.GetThreshold(issue.Type))
            {
              aliveSessions.Add(occurrence.SessionId);
              aliveSuspicions.Add(issue.LastOccurrenceId);
              aliveStackTraces.Add(issue.StacktraceId);
            }
            else
            {
              // Actual issues below their threshold are capped per issue type. Each type gets its
              // own container, created on first use and ranked by TotalAmount.
              if (!actualIssueRemoveCandidates.TryGetValue(issue.Type, out var container))
              {
                container = new LimitedCountContainer<ActualIssueRemoveCandidate>(
                  myStorageCleanerConstants.MaxActualIssuesUnderThresholdCount,
                  (l, r) => r.TotalAmount.CompareTo(l.TotalAmount));
                actualIssueRemoveCandidates.Add(issue.Type, container);
              }

              var removeCandidate = container.Add(new ActualIssueRemoveCandidate(issueId, issue, occurrence.SessionId, occurrence.TotalAmount));
              if (removeCandidate.HasValue)
              {
                // An evicted actual issue is first outdated in the service and then deleted from
                // storage.
                myActualIssuesService.Outdate(removeCandidate.Value.IssueId);
                RemoveIssue(removeCandidate.Value.Issue.IssueMatcherHash, removeCandidate.Value.IssueId, removeCandidate.Value.Issue.LastOccurrenceId);
              }
            }
          }
          else
          {
            var session = mySuspicionStorage.Sessions.Load(occurrence.SessionId);
            // The comparison is inclusive, so a session that starts exactly at the cutoff counts
            // as outdated.
            if (session.StartTimestamp <= outdateTime)
            {
              RemoveIssue(issue.IssueMatcherHash, issueId, issue.LastOccurrenceId);
            }
            else
            {
              var oldestIssuesRemoveCandidate = inActualRemoveCandidate.Add(new InActualIssueRemoveCandidate(issueId, issue, occurrence.SessionId));
              if (oldestIssuesRemoveCandidate.HasValue)
              {
                RemoveIssue(oldestIssuesRemoveCandidate.Value.Issue.IssueMatcherHash, oldestIssuesRemoveCandidate.Value.IssueId, oldestIssuesRemoveCandidate.Value.Issue.LastOccurrenceId);
              }
            }
          }
        }
      }

      // Candidates still held after the loop survive, so their session, occurrence and trace are
      // marked alive. Candidates that were evicted never reach this point.
      foreach (var candidate in actualIssueRemoveCandidates.SelectMany(f => f.Value))
      {
        aliveSessions.Add(candidate.SessionId);
        aliveSuspicions.Add(candidate.Issue.LastOccurrenceId);
        aliveStackTraces.Add(candidate.Issue.StacktraceId);
      }

      foreach (var candidate in inActualRemoveCandidate)
      {
        aliveSessions.Add(candidate.SessionId);
        aliveSuspicions.Add(candidate.Issue.LastOccurrenceId);
        aliveStackTraces.Add(candidate.Issue.StacktraceId);
      }
    }

    /// <summary>
    /// Removes the issue from storage and from the matcher and deletes its last occurrence. Its
    /// stack trace stays for the trace sweep, which drops it unless a kept issue still references
    /// it.
    /// </summary>
    private void RemoveIssue(IssueMatcherHash issueMatcherHash, IssueId issueId, OccurrenceId occurrenceId)
    {
      myIssueStorage.RemoveIssue(issueMatcherHash, issueId);
      mySuspicionMatcherService.RemoveIssue(issueMatcherHash, issueId);
      mySuspicionStorage.Occurrences.Remove(occurrenceId);
    }

    /// <summary>
    /// Snapshot of a below-threshold actual issue. TotalAmount drives its ranking and SessionId
    /// marks its session alive if it survives.
    /// </summary>
    private readonly struct ActualIssueRemoveCandidate
    {
      public readonly IssueId IssueId;
      public readonly SessionId SessionId;
      public readonly Issue Issue;
      public readonly long TotalAmount;

      public ActualIssueRemoveCandidate(IssueId issueId, Issue issue, SessionId sessionId, long totalAmount)
      {
        IssueId = issueId;
        Issue = issue;
        SessionId = sessionId;
        TotalAmount = totalAmount;
      }
    }

    /// <summary>
    /// Snapshot of a not-actual issue within the timeout, kept so a survivor's session, occurrence
    /// and trace can be marked alive.
    /// </summary>
    private readonly struct InActualIssueRemoveCandidate
    {
      public readonly IssueId IssueId;
      public readonly SessionId SessionId;
      public readonly Issue Issue;

      public InActualIssueRemoveCandidate(IssueId issueId, Issue issue, SessionId sessionId)
      {
        IssueId = issueId;
        Issue = issue;
        SessionId = sessionId;
      }
    }
  }
}
