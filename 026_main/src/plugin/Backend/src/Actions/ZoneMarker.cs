/*
 * Ties these actions to the DPA and PSI feature implementation zones.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.ReSharper.Resources.Shell;

namespace DPA.Plugin.Actions
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IDpaZone>, IRequire<PsiFeaturesImplZone>
  {
  }
}
