/*
 * Turns a list of tree node ids into data rules for the snapshots list by resolving each id to a
 * recent snapshot through the shared IdMap. Ids that do not resolve are dropped, and the resolved
 * snapshots are published as one read-only list under DotTraceIdeDataConstants.Snapshots.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.Common.Util.Shell.Actions;
using JetBrains.Diagnostics;
using JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions;
using JetBrains.IDE.UI.Extensions.Properties;
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;
using JetBrains.Rd.Base;
using JetBrains.Util;

namespace JetBrains.DotTrace.Ide.Rider.SnapshotsList
{
  
  public class SnapshotsListDataRuleProvider
  {
    private readonly IdMap<IRecentSnapshot> myIdMap;
    private static readonly ILogger ourLogger = JetBrains.Util.Logging.Logger.GetLogger<SnapshotsListDataRuleProvider>();

    public SnapshotsListDataRuleProvider(IdMap<IRecentSnapshot> idMap)
    {
      myIdMap = idMap;
    }

    [NotNull]
    public IEnumerable<IDataRule> GetDataRules([CanBeNull] List<string> nodeIds)
    {
      // This is an iterator, so the log line and everything below it run only when the caller
      // enumerates the result.
      ourLogger.Trace()?.Log("GetDataRules nodeIds:" + nodeIds.PrintToString());
      // A null or empty id list yields no rule at all, rather than a rule holding an empty list.
      if (nodeIds.IsNullOrEmpty())
        yield break;        
      // The selection is lazy and only runs when AsList materializes it; if no id resolves, the
      // rule still carries an empty list.
      var snapshots = nodeIds.SelectNotNull(id =>
      {
        IRecentSnapshot recentSnapshot;
        if (!myIdMap.TryGetNode(id, out recentSnapshot))
          return null;
        return recentSnapshot;
      });
      yield return DefaultDataRules.CreateDataRule<IReadOnlyList<IRecentSnapshot>>(DotTraceIdeDataConstants.Snapshots,
        (IReadOnlyList<IRecentSnapshot>) snapshots.AsList());
    }
  }
}
