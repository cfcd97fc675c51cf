/*
 * Zone marker for the actions namespace: it requires the project model, local side, dotTrace,
 * viewer opener and performance snapshot management zones, so these components load only when all
 * of them are active.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Common.Util.Shell;
using JetBrains.Common.Util.Shell.Remoting.Zones;
using JetBrains.DotTrace.DataStructures.Zones;
using JetBrains.Profiler.ProfilingSessions;
using JetBrains.ProjectModel;

namespace JetBrains.DotTrace.Ide.Core.Common.Actions
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IProjectModelZone>, IRequire<ILocalSideZone>, IRequire<IDotTraceZone>,
    IRequire<IViewerOpenerZone>, IRequire<IPerformanceSnapshotManagementZone>
  {
  }
}
