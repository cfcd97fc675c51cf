/*
 * Marks this UI namespace as requiring the Rider model zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Rider.Model;

namespace JetBrains.DotTrace.Ide.Core.Common.SolutionComponents.Ui
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IRiderModelZone>
  {
  }
}
