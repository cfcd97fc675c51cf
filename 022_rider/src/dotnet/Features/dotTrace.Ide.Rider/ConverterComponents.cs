/*
 * Declares the zones this namespace's components depend on. The marker class implements IRequire
 * once for each of the nine zones it lists, such as the dotTrace, Rider model and project model
 * zones.
 */
namespace JetBrains.DotTrace.Ide.Rider.ConverterComponents
{
  using JetBrains.Application.BuildScript.Application.Zones;
  using JetBrains.Rider.Model;
  using JetBrains.DotTrace.DataStructures.Zones;
  using JetBrains.Common.Util.Shell.Remoting.Zones;
  using JetBrains.ReSharper.Host.Env;
  using JetBrains.ReSharper.Host.Product;
  using JetBrains.Common.SubsystemsManagement;
  using JetBrains.Common.Timeline.Framework.Interface;
  using JetBrains.Profiler.ProfilingSessions;
  using JetBrains.ProjectModel;

  [ZoneMarker]
  public class ZoneMarker : IRequire<IRiderModelZone>, 
    IRequire<IDotTraceZone>, 
    IRequire<ILocalSideZone>, 
    IRequire<IRiderFeatureZone>, 
    IRequire<ISubsystemsManagementZone>, 
    IRequire<ITimelineFrameworkZone>,
    IRequire<IPerformanceSnapshotManagementZone>,
    IRequire<IProjectModelZone>,
    IRequire<IRiderProductEnvironmentZone>
  { }
}
