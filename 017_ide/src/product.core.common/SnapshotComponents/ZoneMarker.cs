/*
 * Components in this namespace load only when the dotTrace, performance snapshot management,
 * project model and snapshot features zones are all available.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.DotTrace.Common.DalInterface.Zones;
using JetBrains.DotTrace.DataStructures.Zones;
using JetBrains.ProjectModel;
using JetBrains.Profiler.ProfilingSessions;

namespace JetBrains.DotTrace.Ide.Core.Common.SnapshotComponents
{
  [ZoneMarker]
  public class ZoneMarker :
      IRequire<IDotTraceZone>,
      IRequire<IPerformanceSnapshotManagementZone>,
      IRequire<IProjectModelZone>,
      IRequire<ISnapshotFeaturesZone>
  {
  }
}
