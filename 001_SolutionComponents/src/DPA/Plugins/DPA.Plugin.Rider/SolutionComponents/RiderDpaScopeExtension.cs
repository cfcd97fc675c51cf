using DPA.Plugin.Assembler;

namespace JetBrains.DPA.Ide.Rider.SolutionComponents
{
  [global::JetBrains.ProjectModel.SolutionComponent]
  public class RiderDpaScopeExtension : IDpaScopeConfigurator
  {
    public void SetupDpaScope(DpaSolutionScope scope)
    {
    }

    public void SetupBuildConfigurationCachedScope(BuildConfigurationCachedScope scope)
    {
      var builder = scope.Builder;
      // Frontend and backend components both go on the same builder before Init runs, so add new
      // registrations above the Init call.
      BuildConfigurationSolutionScopeBuilder.RegisterFrontendBuildConfigurationCashedScopeComponents(builder);
      BuildConfigurationSolutionScopeBuilder.RegisterBackendBuildConfigurationCashedScopeComponents(builder);
      BuildConfigurationSolutionScopeBuilder.Init(scope);
    }

    public void SetupBuildConfigurationPresentationScope(BuildConfigurationPresentationScope scope)
    {
    }
  }
}
