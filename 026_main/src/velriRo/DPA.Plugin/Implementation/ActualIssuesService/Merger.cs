/*
 * Merges issue reports from runtime sessions into one observable set of current issues, keyed by
 * issue id. A private table records, for each issue, the session that last reported it and its
 * runtime stack trace. A null stack trace marks the issue as archived. Issues enter either live,
 * through AddIssue, or already archived, through AddArchivedIssue. OnSessionFinished hands a
 * session's issues to the archive and marks them archived. Entries are removed through
 * OutdateIssue or when the archive raises its outdated event.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using DPA.Plugin.Model.Runtime;
using JetBrains.Annotations;
using JetBrains.Collections;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace DPA.Plugin.Implementation.ActualIssuesService
{
    /// <summary>
    /// Implements merge of issue frequencies into "actual issues list".
    /// </summary>
    public class Merger : IMerger
    {
        [NotNull]
        private readonly IIssuesArchive myIssuesArchive;

        /// <summary>
        /// Public, observable view of the current issues; every change to myIssues is mirrored here
        /// so the two stay keyed alike.
        /// </summary>
        [NotNull]
        private readonly DictionaryEvents<IssueId, Issue> myActualIssues;

        /// <summary>
        /// Working state per issue id, including the owning session and the live stack trace that
        /// ActualIssues does not expose.
        /// </summary>
        [NotNull]
        private readonly Dictionary<IssueId, MergedIssue> myIssues 
            = new Dictionary<IssueId, MergedIssue>();

        private static readonly ILogger ourLogger = Logger.GetLogger<Merger>();

        public Merger(
            Lifetime lifetime,
            [NotNull] IIssuesArchive issuesArchive
        )
        {
            myIssuesArchive = issuesArchive ?? throw new ArgumentNullException(nameof(issuesArchive));
            myActualIssues = new DictionaryEvents<IssueId, Issue>(lifetime, "Merger.myActualIssues");
            // The subscription lasts as long as the given lifetime, so the archive can drop issues
            // from both tables for that long.
            issuesArchive.OnIssueOutdated.Advise(lifetime, OnIssueOutdated);
        }

        private void OnIssueOutdated(IssueId issueId)
        {
            ourLogger.Trace("On issue outdated {0}", issueId);
            // The archive may only outdate issues this merger holds as archived; anything else is
            // treated as a broken invariant and throws.
            if (!myIssues.TryGetValue(issueId, out var issue))
                throw new ApplicationException($"unknown issue:{issueId} outdated");

            if (!issue.IsArchived)
                throw new ApplicationException($"Active issue:{issueId} outdated");

            myIssues.Remove(issue.Issue.IssueId);
            myActualIssues.Remove(issue.Issue.IssueId);
        }


        /// <summary>
        /// Mutable record; AddIssue and OnSessionFinished change its fields in place rather than
        /// replacing the entry.
        /// </summary>
        private class MergedIssue
        {
            public SessionId SessionId;
            public Issue Issue;
            public RuntimeStackTrace? RuntimeStackTrace;
            public bool IsArchived => RuntimeStackTrace == null;
        }

        public void AddArchivedIssue(RuntimeIssue matchedIssue)
        {
            ourLogger.Trace("On loaded active issue {0} from session {1}", matchedIssue.IssueId,
                matchedIssue.SessionId);

            var mergedIssue = new Issue(
                matchedIssue.IssueId,
                matchedIssue.Type,
                matchedIssue.AllocatedTypeName,
                matchedIssue.Occurrence,
                matchedIssue.StackTrace);

            // Dictionary.Add throws if the id is already present, so an archived issue must not be
            // loaded twice.
            myIssues.Add(matchedIssue.IssueId, new MergedIssue
            {
                SessionId = matchedIssue.SessionId,
                Issue = mergedIssue,
                RuntimeStackTrace = null
            });
            myActualIssues.Add(mergedIssue.IssueId, mergedIssue);
        }

        public void OutdateIssue(IssueId issueId)
        {
            // Unknown ids are ignored, so repeated or stale calls do nothing.
            if (!myIssues.TryGetValue(issueId, out var issue))
                return;
            // Only archived entries have a copy in the archive to delete; live ones exist only
            // here.
            if (issue.IsArchived)
                myIssuesArchive.RemoveIssue(issue.Issue.IssueId);
            myIssues.Remove(issueId);
            myActualIssues.RemoveIfExist(issue.Issue.IssueId);
        }

        public void AddIssue(RuntimeIssue matchedIssue)
        {
            if (!myIssues.TryGetValue(matchedIssue.IssueId, out var existingMergedIssue))
            {
                ourLogger.Trace("On new active issue {0} from session {1}", matchedIssue.IssueId,
                    matchedIssue.SessionId);

                var mergedIssue = new Issue(
                    matchedIssue.IssueId,
                    matchedIssue.Type,
                    matchedIssue.AllocatedTypeName,
                    matchedIssue.Occurrence,
                    matchedIssue.StackTrace
                );

                myIssues.Add(matchedIssue.IssueId, new MergedIssue
                {
                    SessionId = matchedIssue.SessionId,
                    Issue = mergedIssue,
                    RuntimeStackTrace = matchedIssue.RuntimeStackTrace
                });
                myActualIssues.Add(mergedIssue.IssueId, mergedIssue);
            }
            else
            {
                // Only a strictly newer session wins. For example, an entry from session 3 is
                // replaced by a report from session 5, while another report from session 3 or one
                // from session 2 is ignored.
                if (matchedIssue.SessionId > existingMergedIssue.SessionId)
                {
                    ourLogger.Trace("update issue {0}", matchedIssue.IssueId);
                    // archived issue may be updated from newer session, and we should delete it from archive
                    if (existingMergedIssue.IsArchived)
                    {
                        ourLogger.Trace("issue is archived, remove {0} from session {1}", matchedIssue.IssueId,
                            matchedIssue.SessionId);
                        myIssuesArchive.RemoveIssue(existingMergedIssue.Issue.IssueId);
                    }

                    existingMergedIssue.SessionId = matchedIssue.SessionId;
                    // Builds the new Issue from the existing one, taking only the new occurrence
                    // and stack trace from the incoming report.
                    existingMergedIssue.Issue = new Issue(existingMergedIssue.Issue, matchedIssue.Occurrence,
                        matchedIssue.StackTrace);
                    existingMergedIssue.RuntimeStackTrace = matchedIssue.RuntimeStackTrace;

                    // The entry is replaced by removing and then adding, rather than changing it
                    // in place.
                    myActualIssues.RemoveIfExist(matchedIssue.IssueId);
                    myActualIssues.Add(existingMergedIssue.Issue.IssueId, existingMergedIssue.Issue);
                }
                else
                {
                    ourLogger.Trace("ignore issue update {0} from session {1}", matchedIssue.IssueId,
                        matchedIssue.SessionId);
                }
            }
        }

        /// <summary>
        /// Called once a session ends. Its issues are still kept as actual issues, but from then on
        /// they count as archived.
        /// </summary>
        public void OnSessionFinished(SessionId sessionId)
        {
            // issue is not active now if it doesn't have active stack
            foreach (var (issueId, issue) in myIssues.Where(issue => issue.Value.SessionId == sessionId))
            {
                ourLogger.Trace("Archive issue {0} from session {1}", issueId, sessionId);
                // The archive receives the stack trace before the next line clears it; doing it
                // the other way round would archive a null trace.
                myIssuesArchive.AddIssue(new RuntimeIssue(sessionId, issue.Issue, issue.RuntimeStackTrace));
                // Setting this to null makes IsArchived true, so a later OutdateIssue also removes
                // the issue from the archive.
                issue.RuntimeStackTrace = null; // trim value - we do not need them anymore, but store issue
            }
        }

        [NotNull]
        public IDictionaryEvents<IssueId, Issue> ActualIssues => myActualIssues;
    }
}
