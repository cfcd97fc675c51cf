// Stand-in for the platform's application host (JetBrains.Application): the folders where the IDE keeps its data.
using JetBrains.Util;

namespace JetBrains.Application
{
  public enum ApplicationHostDetails { PerHost }

  public interface IApplicationHost
  {
    FileSystemPath GetHostFolder(HostFolderLifetime lifetime, ApplicationHostDetails details);
  }

  /// <summary>The folders of the host the host program describes.</summary>
  [ShellComponent]
  public class ApplicationHost : IApplicationHost
  {
    private readonly HostInfo myHostInfo;

    public ApplicationHost(HostInfo hostInfo) { myHostInfo = hostInfo; }

    public FileSystemPath GetHostFolder(HostFolderLifetime lifetime, ApplicationHostDetails details) =>
      CompanyGlobalHostFolderLocations.GetHostFolder(myHostInfo, lifetime);
  }
}

namespace JetBrains.Util.Extension
{
  public static class StringHashEx
  {
    public static int GetPlatformIndependentHashCode(this string s) => s.GetPlatformIndependentHashCode(true);
  }
}
