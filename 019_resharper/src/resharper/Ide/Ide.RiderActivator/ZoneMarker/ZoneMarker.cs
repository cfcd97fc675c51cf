/*
 * Components in this namespace load only when the Rider feature environment zone is present.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.ReSharper.Host.Env;

namespace JetBrains.DPA.Ide.RiderActivator.Activators
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IRiderFeatureEnvironmentZone>
  {
  }
}
