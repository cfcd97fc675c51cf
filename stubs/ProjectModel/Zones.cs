// Stand-in for the project model's zone: on in the host (a platform zone).
using JetBrains.Application.BuildScript.Application.Zones;

namespace JetBrains.ProjectModel
{
  [ZoneDefinition]
  public interface IProjectModelZone : IZone { }
}
