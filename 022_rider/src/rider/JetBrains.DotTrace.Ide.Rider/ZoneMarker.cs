/*
 * Marks this namespace's components as available only when the project model, local side,
 * dotTrace, viewer opener, performance snapshot management and Rider product environment zones are
 * all active together.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Common.Util.Shell;
using JetBrains.Common.Util.Shell.Remoting.Zones;
using JetBrains.DotTrace.DataStructures.Zones;
using JetBrains.Profiler.ProfilingSessions;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Host.Product;

namespace JetBrains.DotTrace.Ide.Rider
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IProjectModelZone>,
    IRequire<ILocalSideZone>, // to make work settings
    IRequire<IDotTraceZone>,
    IRequire<IViewerOpenerZone>,
    IRequire<IPerformanceSnapshotManagementZone>,
    IRequire<IRiderProductEnvironmentZone>
  {
  }
}
