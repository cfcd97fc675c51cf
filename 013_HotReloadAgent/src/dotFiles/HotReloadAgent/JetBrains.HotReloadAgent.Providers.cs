using System.Net;
using JetBrains.Rider.Model.HotReloadAgentModel;

namespace JetBrains.HotReloadAgent
{
  /// <summary>Applies the edited resources that Rider sends to the running application.</summary>
  public interface IHotReloadProvider
  {
    void Init(MessageSender sender);

    /// <returns>false when the changes could not be applied</returns>
    bool Reload(RdHotReloadRequest request);
  }

  public interface IHotReloadProviderFactory
  {
    /// <returns>why hot reload can't run in this application, or null when it can</returns>
    string CheckCompatibility();

    IHotReloadProvider CreateProvider();

    /// <returns>the address of the host running Rider as the device knows it, or null</returns>
    IPAddress GetHostAddress();
  }
}
