/*
 * Declares, through nine IRequire interfaces, the zones that snapshot components in this namespace
 * depend on. They span the Rider model, feature and product environment, dotTrace, local side,
 * subsystem management, timeline and snapshot management, and the project model.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Profiler.ProfilingSessions;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Host.Env;
using JetBrains.ReSharper.Host.Product;
using JetBrains.Common.Util.Shell.Remoting.Zones;
using JetBrains.Common.Timeline.Framework.Interface;
using JetBrains.Common.SubsystemsManagement;
using JetBrains.DotTrace.DataStructures.Zones;
using JetBrains.Rider.Model;

namespace JetBrains.DotTrace.Ide.Rider.SnapshotComponents
{
  [ZoneMarker]
  public class ZoneMarker : 
    IRequire<IRiderModelZone>,
    IRequire<IDotTraceZone>,
    IRequire<ILocalSideZone>,
    IRequire<IRiderFeatureZone>,
    IRequire<ISubsystemsManagementZone>,
    IRequire<ITimelineFrameworkZone>,
    IRequire<IPerformanceSnapshotManagementZone>,
    IRequire<IProjectModelZone>,
    IRequire<IRiderProductEnvironmentZone>
  {
  }
}
