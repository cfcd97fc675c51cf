/*
 * Marks this namespace's components as needing the performance snapshot management zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;

namespace JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IPerformanceSnapshotManagementZone>
  {
  }
}
