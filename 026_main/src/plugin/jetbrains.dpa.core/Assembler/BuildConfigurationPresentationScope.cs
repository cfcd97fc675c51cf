/*
 * Child scope that shares a BuildConfigurationCachedScope's builder and stops that scope's
 * monitoring when its own lifetime terminates.
 */
using JetBrains.Annotations;
using JetBrains.Lifetimes;

namespace DPA.Plugin.Assembler
{
  [UsedImplicitly]
  public sealed class BuildConfigurationPresentationScope : StandardScope
  {
    public BuildConfigurationPresentationScope(
      Lifetime lifetime,
      BuildConfigurationCachedScope buildConfigurationScope)
      : base(lifetime, buildConfigurationScope.Builder)
    {
      lifetime.OnTermination(() =>
      {
        // The returned task is not awaited, so termination does not wait for monitoring to stop.
        buildConfigurationScope.StopMonitoringAsync();
      });
    }
  }
}
