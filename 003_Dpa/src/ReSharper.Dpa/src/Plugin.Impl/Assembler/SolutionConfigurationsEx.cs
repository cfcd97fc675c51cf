/*
 * Converts a solution configuration-and-platform pair between the Rd model type and the project
 * model type, in either direction.
 */
using JetBrains.Annotations;
using JetBrains.ProjectModel.SolutionStructure.SolutionConfigurations;
using JetBrains.Rider.Model;

namespace JetBrains.DPA.Ide.Core
{
  public static class SolutionConfigurationsEx
  {
    /// <summary>
    /// A null input maps to MissingSolutionConfigurationAndPlatform.Instance rather than to null.
    /// </summary>
    public static ISolutionConfigurationAndPlatform
      CreateSolutionConfigurationAndPlatform(
        [CanBeNull] this RdConfigurationAndPlatform configurationAndPlatform) =>
      configurationAndPlatform != null
        ? new SolutionConfigurationAndPlatform(configurationAndPlatform.Configuration,
          configurationAndPlatform.Platform)
        : MissingSolutionConfigurationAndPlatform.Instance;

    /// <summary>
    /// Only a SolutionConfigurationAndPlatform instance is converted. Null or any other
    /// implementation yields null.
    /// </summary>
    public static RdConfigurationAndPlatform
      CreateRdConfigurationAndPlatform(
        [CanBeNull] ISolutionConfigurationAndPlatform configurationAndPlatform) =>
      configurationAndPlatform is SolutionConfigurationAndPlatform solutionConfigurationAndPlatform
        ? new RdConfigurationAndPlatform(solutionConfigurationAndPlatform.Configuration,
          solutionConfigurationAndPlatform.Platform)
        : null;
  }}
