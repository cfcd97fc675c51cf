using DPA.Plugin.Model;
using JetBrains.Lifetimes;

namespace DPA.Plugin.Assembler
{
  public sealed partial class DpaSolutionScope
  {
    /// <summary>The scope of the build configuration: made, set up and kept the first time it is asked for.</summary>
    private BuildConfigurationCachedScope GetOrCreateBuildConfigurationSolutionScopeImpl(BuildConfigurationInfo buildConfigurationInfo)
    {
      if (myBuildConfigurationIdToCachedScopeMap.TryGetValue(buildConfigurationInfo.Identity, out var scope))
        return scope;

      scope = new BuildConfigurationCachedScope(Lifetime.Define(myChildScopesLifetime).Lifetime, Builder, buildConfigurationInfo);
      myBuildConfigurationIdToCachedScopeMap.Add(buildConfigurationInfo.Identity, scope);
      SetupBuildConfigurationCachedScope(scope);
      return scope;
    }
  }
}
