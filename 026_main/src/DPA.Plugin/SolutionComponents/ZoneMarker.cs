using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.ProjectModel;

namespace DPA.Plugin.SolutionComponents;

[ZoneMarker]
public class ZoneMarker : IRequire<IDpaZone>, IRequire<IProjectModelZone>
{
}
