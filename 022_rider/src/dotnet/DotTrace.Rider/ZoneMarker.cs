/*
 * Ties the components of this assembly to a zone that requires every zone listed on the marker,
 * such as the Rider feature, project model and local side zones, so the container loads them only
 * where all of these are active.
 */
#region

using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Common.SubsystemsManagement;
using JetBrains.Common.Timeline.Framework.Interface;
using JetBrains.Common.Util.Shell;
using JetBrains.Common.Util.Shell.Remoting.Zones;
using JetBrains.DotTrace.DataStructures.Zones;
using JetBrains.ProjectModel;
using JetBrains.Profiler.ProfilingSessions;
using JetBrains.Rider.Model;
using JetBrains.ReSharper.Host.Env;
using JetBrains.ReSharper.Host.Product;

#endregion

namespace JetBrains.DotTrace.Ide.Rider {
  /// <summary>
  /// The class has no members; its whole meaning lies in the IRequire interfaces it implements.
  /// </summary>
  [ZoneMarker]
  public class ZoneMarker : IRequire<IRiderFeatureZone>,
    IRequire<IProjectModelZone>,
    IRequire<IViewerOpenerZone>,
    IRequire<IRiderModelZone>,
    IRequire<IPerformanceSnapshotManagementZone>,
    IRequire<IDotTraceZone>,
    IRequire<ISubsystemsManagementZone>,
    IRequire<ITimelineFrameworkZone>,
    IRequire<IRiderProductEnvironmentZone>,
    IRequire<ILocalSideZone> {
  }
}
