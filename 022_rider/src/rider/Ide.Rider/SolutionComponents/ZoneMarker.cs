/*
 * Declares the zones this namespace's components depend on. The marker implements IRequire for ten
 * zones, including the Rider feature, local-side, model, project model, dotTrace, timeline and
 * viewer-opener zones. Components here are then loaded only when the zones it lists are active.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Common.SubsystemsManagement;
using JetBrains.Common.Timeline.Framework.Interface;
using JetBrains.Common.Util.Shell;
using JetBrains.Common.Util.Shell.Remoting.Zones;
using JetBrains.DotTrace.DataStructures.Zones;
using JetBrains.ProjectModel;
using JetBrains.Profiler.ProfilingSessions;
using JetBrains.ReSharper.Host.Env;
using JetBrains.ReSharper.Host.Product;
using JetBrains.Rider.Model;

namespace JetBrains.DotTrace.Ide.Rider.SolutionComponents
{
    [ZoneMarker]
    public class ZoneMarker : IRequire<IRiderFeatureZone>,
        IRequire<ILocalSideZone>,
        IRequire<IRiderModelZone>,
        IRequire<IPerformanceSnapshotManagementZone>,
        IRequire<IProjectModelZone>,
        IRequire<IRiderProductEnvironmentZone>,
        IRequire<IDotTraceZone>,
        IRequire<ITimelineFrameworkZone>,
        IRequire<ISubsystemsManagementZone>,
        IRequire<IViewerOpenerZone> { }
}
