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

namespace JetBrains.Application.Hosting
{
  /// <summary>A program's command line: `-Key=value` and `-Key` arguments.</summary>
  public interface IHostCommandLine
  {
    FileSystemPath StartupDirectory { get; }
    bool IsKeyDefined(string key);
    /// <summary>The key's value; null when it has none or is not there.</summary>
    string TryGetKeyValue(string key);
  }

  public sealed class HostCommandLine : IHostCommandLine
  {
    private readonly System.Collections.Generic.Dictionary<string, string> myKeys =
      new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

    public HostCommandLine(FileSystemPath startupDirectory, string[] args)
    {
      StartupDirectory = startupDirectory;
      foreach (var arg in args)
      {
        var keyValue = arg.TrimStart('-', '/').Split(new[] { '=' }, 2);
        myKeys[keyValue[0]] = keyValue.Length > 1 ? keyValue[1].Trim('"') : null;
      }
    }

    public FileSystemPath StartupDirectory { get; }
    public bool IsKeyDefined(string key) => myKeys.ContainsKey(key);
    public string TryGetKeyValue(string key) => myKeys.TryGetValue(key, out var value) ? value : null;
  }
}

namespace JetBrains.Application
{
  public static class ApplicationHostEx
  {
    /// <summary>The folder of the host's persistent data.</summary>
    public static FileSystemPath GetHostFolder(this IApplicationHost host) => host.GetHostFolder(HostFolderLifetime.PersistentData, ApplicationHostDetails.PerHost);
  }
}
