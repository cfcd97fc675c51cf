using JetBrains.Annotations;
using JetBrains.Application.Build.Validation;
using JetBrains.Application.BuildScript.Solution;
using JetBrains.Build;
using System.Reflection;

namespace JetBrains.DPA.Ide.RiderActivator.Properties
{
    /// <summary>
    /// Marks the package of this assembly as exempt from the Rider zoning validation
    /// </summary>
    [UsedImplicitly]
    public class ExemptFromZoningValidation
    {
        /// <summary>
        /// This build step should resolve the "Rider-plugin-is-in-a-wrong-assembly" zoning error
        /// </summary>
        [BuildStep]
        public static ZonesValidationResult.PackageZoningInvalid MyZoningIsInvalid(AllAssembliesOnEverything allAssemblies)
        {
            // GetExecutingAssembly resolves to the assembly compiled with this class, so the
            // exemption follows whichever package owns that assembly; moving the class moves the
            // exemption.
            return ZonesValidationResult.PackageZoningInvalid.CreateForPackageOfAssembly(Assembly.GetExecutingAssembly(), allAssemblies);
        }
    }
}
