/*
 * Formats a configuration and platform pair as "Configuration | Platform", or as "Unknown
 * configuration" when the Rider model value is null or the solution value is not a
 * SolutionConfigurationAndPlatform.
 */
using JetBrains.Annotations;
using JetBrains.ProjectModel.SolutionStructure.SolutionConfigurations;
using JetBrains.Rider.Model;

namespace JetBrains.DPA.Ide.Core.IdeEvents
{
  public static class BuildConfigurationNameEx
  {
    public static string CreateName([CanBeNull] this RdConfigurationAndPlatform configurationAndPlatform)
    {
      return configurationAndPlatform == null
        ? "Unknown configuration"
        : $"{configurationAndPlatform.Configuration} | {configurationAndPlatform.Platform}";
    }

    public static string CreateName(this ISolutionConfigurationAndPlatform configurationAndPlatform)
    {
      // Only the concrete SolutionConfigurationAndPlatform type is formatted; any other
      // implementation, and null, falls through to the fallback text.
      return configurationAndPlatform is SolutionConfigurationAndPlatform managedConfigurationAndPlatform
        ? $"{managedConfigurationAndPlatform.Configuration} | {managedConfigurationAndPlatform.Platform}"
        : "Unknown configuration";
    }
  }
}
