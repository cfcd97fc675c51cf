/*
 * Ties every component in this namespace to the unit-testing zone being active.
 */
namespace JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.CoverageInfoBuilders.UnitTesting
{
  using JetBrains.Application.BuildScript.Application.Zones;

  [ZoneMarker]
  public class ZoneMarker : IRequire<IVelriRoUnitTestingZone>
  {
  }
}
