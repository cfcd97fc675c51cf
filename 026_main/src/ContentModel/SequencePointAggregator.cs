/*
 * Maintains a reverse index from each sequence point to the active issues whose stack traces pass
 * through it, updated from the add and remove events of ActiveIssues. Keys are matched with
 * SequencePoint.IdComparer and sets with Issue.IdComparer, so entries are matched by id rather
 * than by instance. A key exists only while its issue set is non-empty.
 */
using System.Collections.Generic;
using JetBrains;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using DPA.Plugin.Interfaces;
using DPA.Plugin.Interfaces.Services;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Util.DataStructures.Collections;
using JetBrains.Util.Logging;

namespace DPA.Plugin.Implementation
{
    public class SequencePointAggregator
    {
        [NotNull] private readonly ILogger myLogger = Logger.GetLogger<SequencePointAggregator>();

        public DictionaryEvents<SequencePoint, HashSet<Issue>> SequencePointToIssues { get; }

        public SequencePointAggregator(Lifetime lifetime, [NotNull] ICodebaseFilterService codebaseFilterService)
        {
            // The id comparer makes equal sequence points from different stack traces share one
            // key.
            SequencePointToIssues =
                new DictionaryEvents<SequencePoint, HashSet<Issue>>(lifetime,new PropertyId<KeyValuePair<SequencePoint, HashSet<Issue>>>("SequencePointAggregator"),
                    new Dictionary<SequencePoint, HashSet<Issue>>(SequencePoint.IdComparer));

            codebaseFilterService.ActiveIssues.AddRemove.Advise(lifetime, args =>
            {
                var issue = args.Value.Value;
                myLogger.Trace("Advise {0}, Ack {1}, IssueId: {2}", args.Action, args.IsAcknowledging, args.Value.Key);
                // Null frames and frames without a sequence point contribute nothing to the index.
                foreach (var stackFrame in issue.StackTrace.StackFrames.WhereNotNull())
                {
                    if (stackFrame.SequencePoint == null)
                        continue;

                    var sp = stackFrame.SequencePoint;
                    if (args.IsAdding)
                    {
                        // The set is created on the first issue for a point; a point repeated
                        // within one stack leaves the issue in the set once.
                        var issues = SequencePointToIssues.GetOrCreateValue(sp,
                            () => new HashSet<Issue>(Issue.IdComparer));
                        issues.Add(issue);
                    }
                    else if (args.IsRemoving)
                    {
                        var issues = SequencePointToIssues.GetValueSafe(sp);
                        if (issues != null)
                        {
                            issues.Remove(issue);
                            // Empty sets are dropped so that a present key always means at least
                            // one issue.
                            if (issues.Count == 0)
                                SequencePointToIssues.Remove(sp);
                        }
                    }
                }
            });
        }
    }
}
