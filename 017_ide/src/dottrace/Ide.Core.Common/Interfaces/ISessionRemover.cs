/*
 * Tries to delete a recent snapshot and reports success as a boolean.
 */
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;

namespace JetBrains.DotTrace.Ide.Core.Common.Interfaces
{
    public interface ISessionRemover
    {
        bool TryDeleteSnapshot(IRecentSnapshot snapshot);
    }
}
