/*
 * A build step that declares a Rider-bundled artifact from the "DpaRider" technical name, the
 * DPA/Ide/Rider subplatform and the plugins\dpa\DotFiles folder, so that this package ships inside
 * Rider.
 */
using JetBrains.Build;
using JetBrains.ReSharper.Host.Install;
using JetBrains.DPA.Ide.RiderActivator.BuildScript;

namespace JetBrains.DPA.Ide.RiderActivator.Install
{
    public class AdvertiseRiderBundledPlugin
    {         
        [BuildStep]
        public static RiderBundledProductArtifact ShipDPAWithRider()
        {
            return new RiderBundledProductArtifact( DPAInRiderProduct.ProductTechnicalName, DPAInRiderProduct.ThisSubplatformName, DPAInRiderProduct.DotFilesFolder);
        }
    }
}
