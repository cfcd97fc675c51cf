/*
 * Picks the large or small icon for a session configuration from its application kind, treating
 * HostType.Remote as a remote host.
 */
using JetBrains.Profiler.ProfilingSessions.Util;
using JetBrains.UI.Icons;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public static class SessionConfigurationEx
  {
    public static IconId GetAppTypeIcon(this SessionConfiguration config)
    {
      return ApplicationKindHelper.GetIcon(config.ApplicationKind, config.HostType == HostType.Remote);
    }

    public static IconId GetSmallAppTypeIcon(this SessionConfiguration config)
    {
      return ApplicationKindHelper.GetSmallIcon(config.ApplicationKind, config.HostType == HostType.Remote);
    }
  }
}
