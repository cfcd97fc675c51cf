/*
 * Declares that components in this namespace need the IVelriRoUnitTestingZone zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;

namespace JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders.SolutionCoverage
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IVelriRoUnitTestingZone>
  {
  }
}
