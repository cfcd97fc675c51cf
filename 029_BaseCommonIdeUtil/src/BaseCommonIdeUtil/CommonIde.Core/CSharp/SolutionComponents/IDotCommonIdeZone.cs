/*
 * Declares IDotCommonIdeZone, an empty zone interface whose only parent is IZone.
 */
using JetBrains.Application.BuildScript.Application.Zones;

namespace JetBrains.Common.Ide.Core.SolutionComponents
{
    [ZoneDefinition]
    public interface IDotCommonIdeZone : IZone
    {
    }
}
