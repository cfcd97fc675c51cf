using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.velriRo.Ide.Core;
using JetBrains.velriRo.Interactive.Core;

namespace JetBrains.velriRo.RiderPlugin
{
  /// <summary>The coverage plug-in of Rider, with the coverage tool's IDE layers it is made of.</summary>
  [ZoneDefinition]
  public interface IVelriRoRiderPluginZone : IZone, IRequire<IVelriRoInteractiveCoreZone>, IRequire<IVelriRoIdeCoreZone>, IRequire<IVelriRoUnitTestingZone>
  {
  }
}
