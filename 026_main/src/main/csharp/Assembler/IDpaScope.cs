using DPA.Plugin.Model;

namespace DPA.Plugin.Assembler {
  /// <summary>The DPA scope of a solution, as the IDE's run monitor reaches it.</summary>
  public interface IDpaScope {
    IBuildConfigurationCachedScope GetBuildConfigurationCachedScope(BuildConfigurationInfo buildConfigurationInfo);
  }
}
