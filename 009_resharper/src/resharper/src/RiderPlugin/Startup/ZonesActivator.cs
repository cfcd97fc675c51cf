/*
 * Activates the plugin zone unconditionally, as ActivatorEnabled always returns true.
 */
using JetBrains.Application.Environment;

namespace JetBrains.velriRo.RiderPlugin.Startup
{
  [ZoneActivator]
  public class ZonesActivator : IActivate<IVelriRoRiderPluginZone>
  {
    public bool ActivatorEnabled()
    {
      return true;
    }
  }
}
