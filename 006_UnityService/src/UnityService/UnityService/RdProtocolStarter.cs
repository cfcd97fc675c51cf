/*
 * Opens an Rd server wire and builds the service model on it, returning the model and giving the
 * listening port back through the out parameter. The wire, the protocol and the model all take the
 * caller's lifetime and scheduler, so they end together with that lifetime.
 */
using System.Net;
using JetBrains.Collections.Viewable;
using JetBrains.velriRo.UnityService.RdModel.Host;
using JetBrains.Lifetimes;
using JetBrains.Rd;
using JetBrains.Rd.Impl;
using static JetBrains.Rd.Impl.SocketWire;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.velriRo.UnityService {
  internal static class RdProtocolStarter {
    private const string RdProtocolId = "VelriRoUnityService";

    private static readonly ILogger ourLogger = Logger.GetLogger("RdProtocolStarter");

    public static VelriRoUnityServiceModel StartService(
      Lifetime lifetime, IScheduler scheduler, out int port) {
      ourLogger.Info("Creating SocketWire...");
      // A null endpoint leaves the choice of port to the wire, so the port is read back from it
      // afterwards.
      var wire = new Server(lifetime, scheduler, (IPEndPoint) null, RdProtocolId);
      port = wire.Port;

      ourLogger.Info("Creating protocol...");
      var protocol = new Protocol(
        RdProtocolId, new Serializers(), new Identities(IdKind.Server), scheduler, wire, lifetime);

      ourLogger.Info("Creating unity service model...");
      var serviceModel = new VelriRoUnityServiceModel(lifetime, protocol);

      return serviceModel;
    }
  }
}
