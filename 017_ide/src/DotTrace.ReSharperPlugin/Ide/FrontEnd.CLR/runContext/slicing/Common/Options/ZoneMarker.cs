/*
 * Declares, through its IRequire interfaces, the six zones this namespace's components depend on.
 * The class has no members and serves only as a zone marker.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Common.SystemModulesOptionsManager;
using JetBrains.DotTrace.DataStructures.Zones;
using JetBrains.ProjectModel;
using JetBrains.Rider.Model;
using JetBrains.ReSharper.Resources.Shell;
using JetBrains.TextControl;

namespace JetBrains.DotTrace.Ide.Core.Common.Options
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IProjectModelZone>, IRequire<ITextControlsZone>, IRequire<IDotCommonSystemModulesZone>, IRequire<IRiderModelZone>, IRequire<PsiFeaturesImplZone>, IRequire<IDotTraceZone>
  {
  }
}
