/*
 * Creates a simple host bound to the given lifetime and fills its container with the shared,
 * data-access and client-core shell components, which the service later resolves through
 * host.GetContainer().
 */
using JetBrains.velriRo.DataAccess.SimpleContainer;
using JetBrains.velriRo.Shared.VelriRoHost;
using JetBrains.velriRo.Shared.LightContainer;
using JetBrains.velriRo.Shared.SimpleContainer;
using JetBrains.Lifetimes;

namespace JetBrains.velriRo.UnityService {
  internal static class VelriRoHostFactory {
    public static IVelriRoHost CreateSimpleHost(Lifetime lifetime) {
      var host = new SimpleHost(lifetime);
      var container = host.GetModifiableContainer();
      SharedComponentsFactory.AddShellComponents(container);
      DataAccessComponentsFactory.AddShellComponents(container);
      ClientCore.SimpleContainer.ClientCoreComponentsFactory.AddShellComponents(container);
      return host;
    }
  }
}
