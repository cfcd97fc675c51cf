/*
 * Makes components in this namespace require the profiler and viewer opener zones.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Common.Util.Shell;
using JetBrains.Profiler.Zones;

namespace JetBrains.Profiler.ProfilingSessions.ShellComponents.RecentSnapshots.Storage
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IProfilerZone>, IRequire<IViewerOpenerZone>
  {
  }
}
