/*
 * Makes components in this namespace require the velriRo unit-testing zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;

namespace JetBrains.velriRo.Ide.Core.UnitTesting
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IVelriRoUnitTestingZone>
  {
  }
}
