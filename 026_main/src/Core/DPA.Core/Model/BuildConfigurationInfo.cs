using DPA.Plugin.Model.Id;

namespace DPA.Plugin.Model {
  /// <summary>A build configuration of the solution: each keeps its own issues in the storage.</summary>
  public class BuildConfigurationInfo {
    public BuildConfigurationId Identity;
    public string Name;
  }
}
