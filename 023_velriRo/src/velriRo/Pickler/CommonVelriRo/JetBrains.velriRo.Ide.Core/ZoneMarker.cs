/*
 * Declares a zone marker that requires IVelriRoIdeCoreZone, tying this namespace's components to
 * that zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.DataFlow;
using JetBrains.velriRo.Interactive.Core;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.DataContext;
using JetBrains.Util;

namespace JetBrains.velriRo.Ide.Core
{
  #region ZoneMarker

  [ZoneMarker]
  public class ZoneMarker : IRequire<IVelriRoIdeCoreZone>
  {
  }

  #endregion
}
