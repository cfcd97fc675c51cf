/*
 * Build step that declares the plugin as a product artifact bundled with Rider, built from the
 * product's technical name, subplatform name and dot-files folder.
 */
using JetBrains.Build;
using JetBrains.velriRo.RiderPlugin.BuildScript;
using JetBrains.ReSharper.Host.Install;

namespace JetBrains.velriRo.RiderPlugin.Install
{
  public static class AdvertiseRiderBundledPlugin
  {
    [BuildStep]
    public static RiderBundledProductArtifact ShipVelriRoWithRider()
    {
      return new RiderBundledProductArtifact(VelriRoRiderPluginProduct.ProductTechnicalName,
        VelriRoRiderPluginProduct.ThisSubplatformName, VelriRoRiderPluginProduct.DotFilesFolder);
    }
  }
}
