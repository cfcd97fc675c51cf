/*
 * Build step that reports the package holding this assembly as having invalid zoning, which
 * exempts it from zone validation.
 */
using JetBrains.Annotations;
using JetBrains.Application.Build.Validation;
using JetBrains.Application.BuildScript.Solution;
using JetBrains.Build;

namespace JetBrains.DotTrace.Ide.RiderActivator.Properties
{
  /// <summary>
  /// Marked as used because only the build framework reaches this class, through its build step.
  /// </summary>
  [UsedImplicitly]
  public class ExemptFromZoningValidation
  {
    [BuildStep]
    public static ZonesValidationResult.PackageZoningInvalid MyZoningIsInvalid(AllAssembliesOnEverything allAssemblies)
    {
      // GetExecutingAssembly resolves to the assembly containing this code, so the result targets
      // this package.
      return ZonesValidationResult.PackageZoningInvalid.CreateForPackageOfAssembly(
        System.Reflection.Assembly.GetExecutingAssembly(),
        allAssemblies);
    }
  }
}
