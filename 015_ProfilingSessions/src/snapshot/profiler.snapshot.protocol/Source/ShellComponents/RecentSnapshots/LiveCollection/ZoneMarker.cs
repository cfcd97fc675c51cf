/*
 * Makes components in this namespace require the snapshot management, profiler and viewer opener
 * zones.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Common.Util.Shell;
using JetBrains.Profiler.Zones;

namespace JetBrains.Profiler.ProfilingSessions.ShellComponents.RecentSnapshots.LiveCollection
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IPerformanceSnapshotManagementZone>, IRequire<IProfilerZone>, IRequire<IViewerOpenerZone>
  {
  }
}
