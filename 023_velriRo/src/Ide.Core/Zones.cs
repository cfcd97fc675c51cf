using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.velriRo.Interactive.Core;

namespace JetBrains.velriRo.Ide.Core
{
  /// <summary>The coverage tool's IDE layer, on its interactive core.</summary>
  [ZoneDefinition]
  public interface IVelriRoIdeCoreZone : IZone, IRequire<IVelriRoInteractiveCoreZone> { }

  /// <summary>Covering unit tests.</summary>
  [ZoneDefinition]
  public interface IVelriRoUnitTestingZone : IZone, IRequire<IVelriRoIdeCoreZone> { }
}
