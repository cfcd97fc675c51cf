/*
 * Declares that components in this namespace require the Rider product environment zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.ReSharper.Host.Product;

namespace JetBrains.DotTrace.Ide.RiderActivator.Activators
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IRiderProductEnvironmentZone>
  {
  }
}
