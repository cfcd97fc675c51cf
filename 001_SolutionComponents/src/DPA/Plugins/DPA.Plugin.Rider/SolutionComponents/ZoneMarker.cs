using DPA.Plugin;

using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Common.Ide.Core.SolutionComponents;
using JetBrains.ReSharper.Host.Env;
using JetBrains.ReSharper.Host.Product;

namespace JetBrains.DPA.Ide.Rider.SolutionComponents
{
  /// <summary>
  /// Components in this namespace load only when the Rider feature, DPA, common IDE and Rider
  /// product environment zones are all active.
  /// </summary>
  [ZoneMarker]
  public class ZoneMarker : IRequire<IRiderFeatureZone>,
                            IRequire<IDpaZone>,
                            IRequire<IDotCommonIdeZone>,
                            IRequire<IRiderProductEnvironmentZone>
  {
  }
}
