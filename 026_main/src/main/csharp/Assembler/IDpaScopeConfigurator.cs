/*
 * Configures three scopes: the solution-level DPA scope, the cached scope for a build
 * configuration, and the presentation scope for a build configuration.
 */
using JetBrains.Annotations;

namespace DPA.Plugin.Assembler {
  public interface IDpaScopeConfigurator {
    void SetupDpaScope(DpaSolutionScope scope);
    void SetupBuildConfigurationCachedScope(BuildConfigurationCachedScope scope);
    void SetupBuildConfigurationPresentationScope(BuildConfigurationPresentationScope scope);
  }

}
