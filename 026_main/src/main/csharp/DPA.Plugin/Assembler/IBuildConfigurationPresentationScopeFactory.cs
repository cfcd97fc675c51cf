/*
 * Creates the presentation scope for one build configuration, bound to the given lifetime.
 */
using DPA.Plugin.Model;
using JetBrains.Lifetimes;

namespace DPA.Plugin.Assembler {
  public interface IBuildConfigurationPresentationScopeFactory
  {
    void CreateBuildConfigurationPresentationScope(Lifetime lifetime, BuildConfigurationInfo buildConfigurationInfo);
  }
}
