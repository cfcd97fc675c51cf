/*
 * Zone marker that ties these components to the DPA, project model, Rd framework, Rider model and
 * text control zones, requiring all of them.
 */
using DPA.Plugin;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Platform.RdFramework;
using JetBrains.ProjectModel;
using JetBrains.Rider.Model;
using JetBrains.TextControl;

namespace JetBrains.DPA.Ide.Core.SolutionComponents
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IDpaZone>, IRequire<IProjectModelZone>,
    IRequire<IRdFrameworkZone>, IRequire<IRiderModelZone>, IRequire<ITextControlsZone>
  {
  }
}
