/*
 * Marks this namespace's components as requiring both the plugin zone and the Rider product
 * environment zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.ReSharper.Host.Product;

namespace JetBrains.velriRo.RiderPlugin.Backend
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IVelriRoRiderPluginZone>, IRequire<IRiderProductEnvironmentZone>
  {
  }
}
