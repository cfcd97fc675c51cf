/*
 * Zone marker for the host provider namespace: its components load only when the common
 * unit-testing, performance snapshot management, local-side and dotTrace zones are all active.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Common.UnitTesting.HostController;
using JetBrains.Common.Util.Shell.Remoting.Zones;
using JetBrains.Profiler.ProfilingSessions;
using JetBrains.DotTrace.DataStructures.Zones;

namespace JetBrains.dotTrace.Ide.Core.UnitTesting.Core.UnitTestHostProvider;

[ZoneMarker]
public class ZoneMarker :
  IRequire<IDotCommonUnitTestingZone>,
  IRequire<IPerformanceSnapshotManagementZone>,
  IRequire<ILocalSideZone>,
  // should be included to have control kind providers zone
  IRequire<IDotTraceZone>;
