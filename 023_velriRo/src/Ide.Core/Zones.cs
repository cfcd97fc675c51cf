using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Common.Ide.Core.SolutionComponents;
using JetBrains.velriRo.Interactive.Core;

namespace JetBrains.velriRo.Ide.Core
{
  /// <summary>The coverage tool's IDE layer, on its interactive core and the common IDE helpers (document checksums).</summary>
  [ZoneDefinition]
  public interface IVelriRoIdeCoreZone : IZone, IRequire<IVelriRoInteractiveCoreZone>, IRequire<IDotCommonIdeZone> { }

  /// <summary>Covering unit tests.</summary>
  [ZoneDefinition]
  public interface IVelriRoUnitTestingZone : IZone, IRequire<IVelriRoIdeCoreZone> { }
}
