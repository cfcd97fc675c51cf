/*
 * Requires the velriRo unit testing zone for the components in this namespace.
 */
using JetBrains.Application.BuildScript.Application.Zones;

namespace JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.Interface.UnitTesting
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IVelriRoUnitTestingZone>
  {
    public ZoneMarker()
    {
    }
  }
}
