/*
 * Marks the plugin namespace as requiring only the Rider product environment zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.ReSharper.Host.Product;

namespace JetBrains.velriRo.RiderPlugin
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IRiderProductEnvironmentZone>
  {
  }
}
