using JetBrains.Application.Build.Validation;
using JetBrains.Application.BuildScript.Solution;
using JetBrains.Build;
using JetBrains.DotTrace.Common.DalInterface.Zones;

namespace JetBrains.DotTrace.Ide.Rider.Properties
{
  public class ExemptFromZoningValidation
  {
    /// <summary>
    /// This build step runs over all assemblies. It suppresses only the missing-requirement check
    /// for ISnapshotFeaturesZone, and other zone validation still applies.
    /// </summary>
    [BuildStep]
    public static ZonesValidationResult.SuppressMissingRequirementValidation Suppress(AllAssembliesOnEverything allAssemblies)
    {
      // Rider doesn't need to depends on zones, because they are lifted from core.
      // When build plugin we build it on Resharper for exclude zoning
      // So to build plugin with code analyse, we need to suppress some validation
      return ZonesValidationResult.SuppressMissingRequirementValidation.Create<ISnapshotFeaturesZone>();
    }
  }
}
