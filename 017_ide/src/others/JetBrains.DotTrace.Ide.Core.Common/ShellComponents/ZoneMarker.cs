/*
 * Declares that the components here require the project model, dotTrace and performance snapshot
 * management zones.
 */
namespace JetBrains.DotTrace.Ide.Core.Common.ShellComponents
{
  using JetBrains.Application.BuildScript.Application.Zones;
  using JetBrains.DotTrace.DataStructures.Zones;
  using JetBrains.ProjectModel;
  using JetBrains.Profiler.ProfilingSessions;

  [ZoneMarker]
  public class ZoneMarker :
    IRequire<IProjectModelZone>,
    IRequire<IDotTraceZone>,
    IRequire<IPerformanceSnapshotManagementZone>
  {
  }
}
