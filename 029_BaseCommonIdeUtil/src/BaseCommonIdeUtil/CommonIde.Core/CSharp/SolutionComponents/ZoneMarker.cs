/*
 * Declares that components in this namespace require the IDotCommonIdeZone zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;

namespace JetBrains.Common.Ide.Core.SolutionComponents
{
    [ZoneMarker]
    public class ZoneMarker : IRequire<IDotCommonIdeZone>
    {
    }
}
