using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.ProjectModel.Build;

namespace JetBrains.Common.Ide.Core.SolutionComponents
{
    [ZoneMarker]
    public class ZoneMarker : IRequire<IDotCommonIdeZone>
    {
    }
}
