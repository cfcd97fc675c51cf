// Stand-in for the platform's application host (JetBrains.Application): the folders where the IDE keeps its data.
using JetBrains.Util;

namespace JetBrains.Application
{
  public enum HostFolderLifetime { PerUser }

  public enum ApplicationHostDetails { PerHost }

  public interface IApplicationHost
  {
    FileSystemPath GetHostFolder(HostFolderLifetime lifetime, ApplicationHostDetails details);
  }

  /// <summary>The host's data lives under the user's local application data, in JetBrains/Host.</summary>
  [ShellComponent]
  public class ApplicationHost : IApplicationHost
  {
    public FileSystemPath GetHostFolder(HostFolderLifetime lifetime, ApplicationHostDetails details) =>
      CompanySpecificFolderLocations.LocalAppdata / "Host";
  }
}

namespace JetBrains.Util.Extension
{
  public static class StringHashEx
  {
    public static int GetPlatformIndependentHashCode(this string s) => s.GetPlatformIndependentHashCode(true);
  }
}
