/*
 * Ties the components in this namespace to the two zones it requires.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.ProjectModel;

namespace DPA.Plugin.ShellComponents;

[ZoneMarker]
public class ZoneMarker : IRequire<IDpaZone>, IRequire<IProjectModelZone>
{
}
