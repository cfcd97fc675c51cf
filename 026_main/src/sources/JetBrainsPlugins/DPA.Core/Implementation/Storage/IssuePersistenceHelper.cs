/*
 * Converts between stored issue and occurrence records, which hold string and entity IDs, and the
 * in-memory Issue, Occurrence and stack-trace models. Strings go through IStringStorage, stack
 * traces and sessions through ISuspicionCache, and occurrence rows through ISuspicionStorage.
 * LoadIssue composes the other loaders: it reads the stored issue, then resolves its type name,
 * its last occurrence and its stack trace.
 */
using System;
using JetBrains.Annotations;
using DPA.Plugin.Dal.Storage;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using DPA.Plugin.Model.Runtime;

namespace DPA.Plugin.Implementation.Inspector.Inspections
{
  [UsedImplicitly]
  public class IssuePersistenceHelper
  {
    [NotNull] private readonly IIssueStorage myIssueStorage;
    [NotNull] private readonly ISuspicionStorage mySuspicionStorage;
    [NotNull] private readonly IStringStorage myStringStorage;
    [NotNull] private readonly IMetadataCache myMetadataCache;
    [NotNull] private readonly ISuspicionCache mySuspicionCache;

    public IssuePersistenceHelper([NotNull] IIssueStorage issueStorage, [NotNull] IMetadataCache metadataCache, [NotNull] ISuspicionCache suspicionCache, [NotNull] ISuspicionStorage suspicionStorage, [NotNull] IStringStorage stringStorage)
    {
      myIssueStorage = issueStorage ?? throw new ArgumentNullException(nameof(issueStorage));
      mySuspicionStorage = suspicionStorage ?? throw new ArgumentNullException(nameof(suspicionStorage));
      myStringStorage = stringStorage;
      myMetadataCache = metadataCache;
      mySuspicionCache = suspicionCache;
    }

    public Issue LoadIssue(IssueId issueId)
    {
      var issueDal = myIssueStorage.GetIssue(issueId);

      return new Issue(issueId, issueDal.Type,
        myStringStorage.LoadString(issueDal.TypeName),
        LoadOccurrence(issueDal.LastOccurrenceId),
        mySuspicionCache.GetStackTrace(issueDal.StacktraceId));
    }

    public SuspicionMatcherService.IssueMatchingData LoadIssueMatchingData(Dal.Issue issue)
    {
      return new SuspicionMatcherService.IssueMatchingData(issue.Type,
        myStringStorage.LoadString(issue.TypeName),
        mySuspicionCache.GetStackTrace(issue.StacktraceId),
        issue.IssueMatcherHash);
    }

    /// <summary>
    /// Only the type name string is written to storage here; the Dal.Issue itself is just built and
    /// returned, taking its stack trace ID straight from the matching data.
    /// </summary>
    public Dal.Issue GetDalIssue(SuspicionMatcherService.IssueMatchingData issueMatchingData, Occurrence occurrence, string allocatedTypeName)
    {
      return new Dal.Issue(issueMatchingData.IssueType, occurrence.Id, issueMatchingData.StackTrace.Id, issueMatchingData.IssueMatcherHash,
        myStringStorage.PersistString(allocatedTypeName).Id);
    }

    #region StackTrace

    public StackTrace PersistStackTrace(RuntimeStackTrace runtimeStackTrace)
    {
      var stackTrace = mySuspicionCache.PersistStackTrace(runtimeStackTrace.GetStackTrace());
      // Copies each persisted method and its module back into the runtime frame at the same index,
      // so later uses of runtimeStackTrace see the stored identities; null entries leave their
      // frame untouched. Assumes runtimeStackTrace.StackFrames is at least as long as the
      // persisted frame array.
      for (int i = 0; i < stackTrace.StackFrames.Length; i++)
      {
        var persistedMethod = stackTrace.StackFrames[i];
        if (persistedMethod != null)
        {
          runtimeStackTrace.StackFrames[i].Method.Method = persistedMethod.Method;
          runtimeStackTrace.StackFrames[i].Method.RuntimeModule.Module = persistedMethod.Method.Module;
        }
      }

      return stackTrace;
    }

    #endregion

    #region Occurrence

    public Occurrence PersistOccurrence(Occurrence occurrence)
    {
      var occurrenceDal = new Dal.Occurrence(mySuspicionCache.PersistSession(occurrence.SessionInfo).Id, occurrence.TotalAmount);

      // Mutates and returns the same Occurrence instance: the caller's object gains the new ID,
      // after its session has been persisted or found through the cache.
      occurrence.Id = mySuspicionStorage.Occurrences.Persist(occurrenceDal);
      return occurrence;
    }

    public Occurrence LoadOccurrence(OccurrenceId occurrenceId)
    {
      var occurrenceDal = mySuspicionStorage.Occurrences.Load(occurrenceId);

      return new Occurrence(occurrenceId, occurrenceDal.TotalAmount, mySuspicionCache.GetSession(occurrenceDal.SessionId));
    }

    #endregion
  }
}
