/*
 * Marks this namespace's components as requiring the viewer opener, snapshot management, subsystem
 * management and timeline framework zones, so they load only where all four zones are present.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Common.SubsystemsManagement;
using JetBrains.Common.Timeline.Framework.Interface;
using JetBrains.Common.Util;
using JetBrains.Common.Util.Shell;
using JetBrains.Profiler.ProfilingSessions;

namespace JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local.Snapshot
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IViewerOpenerZone>,
                     IRequire<IPerformanceSnapshotManagementZone>,
                     IRequire<ISubsystemsManagementZone>,
                     IRequire<ITimelineFrameworkZone>
  {
  }
} 
