/*
 * Opens a snapshot for a given opening scenario, starting either from a recent-snapshot entry or
 * directly from a file path.
 */
using JetBrains.DotTrace.DataStructures.Other;
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;
using JetBrains.Util;

namespace JetBrains.DotTrace.Ide.Core.Common.Interfaces
{
    public interface ISnapshotActivator
    {
        void Activate(IRecentSnapshot artefact, SnapshotOpeningScenario scenario);
        void Activate(FileSystemPath path, SnapshotOpeningScenario scenario);
    }
}
