using System.Linq;
using JetBrains.Application.BuildScript.Application;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.BuildScript.Compile;
using JetBrains.Application.BuildScript.PackageSpecification;
using JetBrains.Application.BuildScript.Solution;
using JetBrains.Application.Components;
using JetBrains.Build;
using JetBrains.Util;

namespace JetBrains.DPA.Ide.RiderActivator.BuildScript
{
  public static class DPAInRiderProduct
  {
    /// <summary> Your package name. It gets converted to a directory with all of the binaries in it. </summary>
    public static readonly SubplatformName ThisSubplatformName = new SubplatformName((RelativePath)"DPA" / "Ide" / "Rider");

    // this is the folder that is copied to Rider
    public static readonly RelativePath DotFilesFolder = "plugins\\dpa\\DotFiles".AsRelativePath();

    /// <summary>
    /// This is a product that is going to contain your plugin. Here DpaRider is a technical name,
    /// used internally when building an installer. 
    /// Products can be listed in rider build configurations too, but this is mostly a configuration for release managers.
    /// </summary>
    public static readonly string ProductTechnicalName = "DpaRider";

    /// <summary>
    /// The output of this constant will help release managers identify artifacts.
    /// </summary>
    public static readonly string ProductPresentableName = "DPA for Rider";

    // UI strings. They are not shown to the customers typically

    /// <summary> General product description to show in rider build artifacts and various error messages. </summary>
    public static readonly string ProductDetails = "Dynamic Program Analysis";

    /// <summary> Url for product details, could be an actual address or an internal doc. </summary>
    public static readonly string ProductUrl = "http://www.jetbrains.com/rider/features/#dpa";

    /// <summary>
    /// Packaging metadata that declares the DPA subplatform as complementing the product named
    /// "Rider".
    /// </summary>
    [BuildStep]
    public static SubplatformComponentForPackagingFast[] ProductMetaDependency(AllAssembliesOnSources allassSrc)
    {
        // When the sources hold no assemblies for this subplatform, return an empty array rather
        // than null, so the build adds no packaging component for DPA.
        if (!allassSrc.Has(ThisSubplatformName))
            return System.Linq.Enumerable.Empty<SubplatformComponentForPackagingFast>().AsArray();

        // the package complements the "Rider" product
        return new SubplatformComponentForPackagingFast[]
        {
          new SubplatformComponentForPackagingFast(ThisSubplatformName,
            new JetPackageMetadata
            {
              Spec = new JetSubplatformSpec()
              {
                ComplementedProductName = "Rider"
              }
            })
        };
    }


  }
}
