/*
 * Declares that this namespace's components require the activity tracking, performance snapshot
 * management and viewer opener zones.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Common.ActivityTracking;
using JetBrains.Common.Util.Interop;
using JetBrains.Common.Util.Shell;
using JetBrains.ProfilingInstance;

namespace JetBrains.Profiler.ProfilingSessions.ShellComponents
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IDotCommonActivityTrackingZone>,
    IRequire<IPerformanceSnapshotManagementZone>,
    IRequire<IViewerOpenerZone>
  {
  }
}
