/*
 * Supplies a solution's recent snapshots as a list that raises events when it changes.
 */
using JetBrains.DataFlow;
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;

namespace JetBrains.DotTrace.Ide.Core.Common.Interfaces
{
    public interface ISolutionSessionsProvider
    {
        IListEvents<IRecentSnapshot> Snapshots { get; }
    }
}
