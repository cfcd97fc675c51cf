/*
 * Activates fourteen profiler, timeline, viewer and shared zones through one zone activator, so
 * components in those zones load together whenever this activator is active.
 */
using JetBrains.Application.Environment;
using JetBrains.Common.ActivityTracking;
using JetBrains.Common.SubsystemsManagement;
using JetBrains.Common.SystemModulesOptionsManager;
using JetBrains.Common.Timeline.Framework.Interface;
using JetBrains.Common.UnitTesting.HostController;
using JetBrains.Common.Util.Shell;
using JetBrains.Common.Util.Shell.Remoting.Zones;
using JetBrains.DotTrace.DataStructures.Zones;
using JetBrains.DotTrace.Features.Zones;
using JetBrains.Profiler.ProfilingSessions;
using JetBrains.Profiler.Zones;

namespace JetBrains.DotTrace.Ide.RiderActivator.Activators
{
  [ZoneActivator]
  public class Activator : IActivate<IDotTraceZone>, IActivate<IPerformanceSnapshotManagementZone>,
    IActivate<ILocalSideZone>, IActivate<IDotCommonSharedZone>, IActivate<IDotCommonActivityTrackingZone>,
    IActivate<ISubsystemsManagementZone>, IActivate<ITimelineFrameworkZone>, IActivate<IProfilerZone>,
    IActivate<ITimelineProfilerZone>, IActivate<IPerformanceProfilerZone>, IActivate<IDotCommonSystemModulesZone>,
    IActivate<IViewerOpenerZone>, IActivate<ITimelineViewerZone>, IActivate<IDotCommonUnitTestingZone>
  {
    /// <summary>
    /// Returns true with no runtime condition, so activation of the listed zones depends only on
    /// this class's own zone requirements.
    /// </summary>
    public bool ActivatorEnabled() => true;
  }
}
