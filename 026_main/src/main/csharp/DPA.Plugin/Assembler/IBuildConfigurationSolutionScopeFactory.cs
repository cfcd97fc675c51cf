/*
 * Maps a build configuration to its cached scope, through which sessions are started, detached and
 * stopped.
 */
using DPA.Plugin.Model;

namespace DPA.Plugin.Assembler {
  public interface IBuildConfigurationSolutionScopeFactory {
    IBuildConfigurationCachedScope GetBuildConfigurationCachedScope(BuildConfigurationInfo buildConfigurationInfo);
  }
}
