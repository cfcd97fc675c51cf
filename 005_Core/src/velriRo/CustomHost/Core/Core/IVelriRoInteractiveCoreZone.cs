/*
 * Declares a zone marker with no members of its own, for components to require.
 */
using JetBrains.Application.BuildScript.Application.Zones;

namespace JetBrains.velriRo.Interactive.Core
{
  [ZoneDefinition]
  public interface IVelriRoInteractiveCoreZone : IZone { }
}
