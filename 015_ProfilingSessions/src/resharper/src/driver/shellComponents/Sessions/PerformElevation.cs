/*
 * Returns config.PerformElevation() when the argument is an IISArgument, EverythingArgument or
 * WindowsServiceArgument, and returns any other configuration unchanged.
 */
using System.Security.Principal;
using JetBrains.Application;
using JetBrains.Interop.WinApi;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Profiler.Windows.Argument;
using JetBrains.Profiler.Windows.HostCommon;
using JetBrains.Profiler.Windows.HostParameters;
using JetBrains.Profiler.Windows.WinUtil;
using JetBrains.Util;

namespace JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions
{
  [ShellComponent]
  public class PerformElevation : IPerformElevation
  {
    /// <summary>
    /// config is not checked, so a null value fails at the Argument access.
    /// </summary>
    public ProfileConfiguration IfNecessary(ProfileConfiguration config)
    {
      if (config.Argument is IISArgument
          || config.Argument is EverythingArgument
          || config.Argument is WindowsServiceArgument)
      {
        return config.PerformElevation();
      }

      return config;
    }
  }
}
