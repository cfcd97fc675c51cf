/*
 * Makes this namespace's components require the interactive core zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;

namespace JetBrains.velriRo.Interactive.Core
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IVelriRoInteractiveCoreZone>
  {
  }
}
