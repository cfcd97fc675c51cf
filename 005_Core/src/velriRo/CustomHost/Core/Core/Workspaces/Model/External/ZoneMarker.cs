/*
 * Places this namespace's components in a zone that requires the external workspace zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.velriRo.ClientCore.Workspaces;

namespace JetBrains.velriRo.Interactive.Core.Workspaces.Model.External
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IVelriRoExternalWorkspaceZone>
  {
  }
}
