/*
 * Root storage scope that also hands out a non-null scope for a given build configuration.
 */
using DPA.Plugin.Model;
using JetBrains.Annotations;

namespace DPA.Plugin.Dal.Storage {
  public interface IStorage : IStorageScope {
    [NotNull]
    IStorageScope GetBuildConfigurationStorageScope(BuildConfigurationInfo info);
  }
}
