// Stand-in for what the platform knows of the host product (JetBrains.Application): its name and its folders, which the
// host hands in; whether the application is active.
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application
{
  /// <summary>The host product, as the program that loads the plug-ins describes it.</summary>
  public sealed class HostInfo
  {
    public HostInfo(string productName, FileSystemPath hostFolder)
    {
      ProductName = productName;
      HostFolder = hostFolder;
    }

    public string ProductName { get; }

    /// <summary>The folder of the host's own data.</summary>
    public FileSystemPath HostFolder { get; }
  }

  public enum HostFolderLifetime { PersistentData, TempFolder, PerUser }

  public static class CompanyGlobalHostFolderLocations
  {
    public static FileSystemPath GetHostFolder(HostInfo hostInfo, HostFolderLifetime lifetime) =>
      hostInfo.HostFolder / (lifetime == HostFolderLifetime.TempFolder ? "Temp" : "Data");
  }
}

namespace JetBrains.Application.UI.Components
{
  public interface IIsApplicationActiveState
  {
    IProperty<bool> IsApplicationActive { get; }
  }
}
