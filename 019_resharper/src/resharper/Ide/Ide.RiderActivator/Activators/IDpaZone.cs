/*
 * Marks IDpaZone as a zone definition extending IZone, with no members.
 */
using JetBrains.Application.BuildScript.Application.Zones;

namespace DPA.Plugin
{
  [ZoneDefinition]
  public interface IDpaZone : IZone
  {
  }
}
