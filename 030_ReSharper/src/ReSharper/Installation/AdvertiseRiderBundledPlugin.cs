/*
 * Build step that yields an artifact bundling dotTrace with Rider, built from
 * DotTraceInRiderProduct's technical name, subplatform name and dot-files folder.
 */
using JetBrains.Build;
using JetBrains.ReSharper.Host.Install;

namespace JetBrains.DotTrace.Ide.RiderActivator.Install
{
  public class AdvertiseRiderBundledPlugin
  {
    [BuildStep]
    public static RiderBundledProductArtifact ShipDotTraceWithRider() =>
      new(BuildScript.DotTraceInRiderProduct.ProductTechnicalName, BuildScript.DotTraceInRiderProduct.ThisSubplatformName, BuildScript.DotTraceInRiderProduct.DotFilesFolder);
  }
}
