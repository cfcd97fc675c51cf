/*
 * Declares empty zone interfaces across the namespaces below, each marked with ZoneDefinition and
 * extending only IZone. They carry no members, so each zone is just a type to name.
 */
using JetBrains.Application.BuildScript.Application.Zones;

// The product zones that the dotTrace activator turns on, each in the namespace its users import.

namespace JetBrains.DotTrace.DataStructures.Zones
{
  /// <summary>
  /// Each namespace block only fixes the full name of the zones it holds. Moving a zone to another
  /// namespace changes the type that code importing it must name.
  /// </summary>
  [ZoneDefinition] public interface IDotTraceZone : IZone { }
}

namespace JetBrains.DotTrace.Features.Zones
{
  [ZoneDefinition] public interface ITimelineViewerZone : IZone { }
}

namespace JetBrains.Profiler.ProfilingSessions
{
  [ZoneDefinition] public interface IPerformanceSnapshotManagementZone : IZone { }
}

namespace JetBrains.Profiler.Zones
{
  /// <summary>
  /// The three profiler zones share a namespace, but none of them inherits another here.
  /// </summary>
  [ZoneDefinition] public interface IProfilerZone : IZone { }
  [ZoneDefinition] public interface ITimelineProfilerZone : IZone { }
  [ZoneDefinition] public interface IPerformanceProfilerZone : IZone { }
}

namespace JetBrains.Common.Util.Shell
{
  [ZoneDefinition] public interface IDotCommonSharedZone : IZone { }
  [ZoneDefinition] public interface IViewerOpenerZone : IZone { }
}

namespace JetBrains.Common.Util.Shell.Remoting.Zones
{
  [ZoneDefinition] public interface ILocalSideZone : IZone { }
}

namespace JetBrains.Common.ActivityTracking
{
  [ZoneDefinition] public interface IDotCommonActivityTrackingZone : IZone { }
}

namespace JetBrains.Common.SubsystemsManagement
{
  [ZoneDefinition] public interface ISubsystemsManagementZone : IZone { }
}

namespace JetBrains.Common.Timeline.Framework.Interface
{
  [ZoneDefinition] public interface ITimelineFrameworkZone : IZone { }
}

namespace JetBrains.Common.SystemModulesOptionsManager
{
  [ZoneDefinition] public interface IDotCommonSystemModulesZone : IZone { }
}

namespace JetBrains.Common.UnitTesting.HostController
{
  [ZoneDefinition] public interface IDotCommonUnitTestingZone : IZone { }
}
