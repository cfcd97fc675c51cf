/*
 * Holds the identity of the Rider dotTrace activator package, including its subplatform name,
 * dot-files folder and product names, plus a build step that marks the subplatform as
 * complementing Rider.
 */
using JetBrains.Application.BuildScript.Compile;
using JetBrains.Application.BuildScript.Solution;
using JetBrains.Application.BuildScript.PackageSpecification;
using JetBrains.Build;
using JetBrains.Util;

namespace JetBrains.DotTrace.Ide.RiderActivator.BuildScript
{
  public static class DotTraceInRiderProduct
  {
    [BuildStep]
    public static SubplatformComponentForPackagingFast[] ProductMetaDependency(AllAssembliesOnSources allassSrc)
    {
      // If the source assemblies lack this subplatform, an empty array is returned and no
      // packaging component is emitted.
      if (!allassSrc.Has(ThisSubplatformName))
        return EmptyArray.GetInstance<SubplatformComponentForPackagingFast>();
      // ComplementedProductName in the spec ties this subplatform's package to Rider.
      return new[] { new SubplatformComponentForPackagingFast(ThisSubplatformName, new JetPackageMetadata { Spec = new JetSubplatformSpec { ComplementedProductName = "Rider" } }) };
    }

    /// <summary>
    /// Relative path dotTrace/Ide/Rider/Activator, checked by ProductMetaDependency and shipped by
    /// the bundling step.
    /// </summary>
    public static readonly SubplatformName ThisSubplatformName = new((RelativePath)"dotTrace" / "Ide" / "Rider" / "Activator");
    /// <summary>
    /// Backslash-separated folder that holds the dot-files bundled with Rider.
    /// </summary>
    public static readonly RelativePath DotFilesFolder = (RelativePath)"plugins\\dotTrace\\DotFiles";
    public static readonly string ProductTechnicalName = "DotTraceRider";
    public static readonly string ProductPresentableName = "dotTrace";
    public static readonly string ProductDetails = "dotTrace integration into Rider";
    public static readonly string ProductUrl = "http://www.profiler-vendor.example/profiler/";
  }
}
