/*
 * Fills in, and later clears, the app user model id on Metro launch arguments of a profile
 * configuration. Before an edit it creates a local host for a short lifetime, lists the installed
 * Metro packages, finds the one whose full name matches the argument's package and copies the id
 * of its first application onto the argument. After an edit it sets that id back to null.
 */
namespace JetBrains.DotTrace.Ide.Core.Common.ShellComponents.Profiling
{
  using System.Linq;

  using JetBrains.Annotations;
  using JetBrains.Application;
  using JetBrains.Profiler;
  using JetBrains.Profiler.Configuration;
  using JetBrains.Profiler.Configuration.HostParameters;
  using JetBrains.Profiler.Host;
  using JetBrains.Profiler.Windows.Argument;
  using JetBrains.Profiler.Windows.HostParameters;
  using JetBrains.Util;
  using JetBrains.Lifetimes;

  [ShellComponent]
  public class MetroAppUserModelIdHelper
  {
    private readonly IHostManager myHostManager;

    public MetroAppUserModelIdHelper(IHostManager hostManager)
    {
      this.myHostManager = hostManager;
    }

    public void BeforeConfigurationEdit([CanBeNull] ProfileConfiguration configuration)
    {
      if (configuration == null)
      {
        return;
      }

      if (!(configuration.Argument is MetroArgument metroArgument))
      {
        return;
      }

      var packageFullName = metroArgument.PackageFullName;
      if (packageFullName == null)
      {
        return;
      }

      IHostParameters localHostParameters = new LocalHostParameters();
      // The host exists only inside Lifetime.Using, and a null package list is treated as empty.
      var packages = Lifetime.Using(lifetime => HostUtil.CreateHost(localHostParameters, lifetime, this.myHostManager).GetMetroPackages())
        ?? EmptyArray<PackageInfo>.Instance;
      var appUserModelId = packages
        .FirstOrDefault(x => x.FullName == packageFullName)
        ?.Applications.FirstOrDefault();
      // If no package matches, or the matching package has no applications, the argument is left
      // untouched.
      if (appUserModelId == null)
      {
        return;
      }

      metroArgument.AppUserModelId = appUserModelId.AppUserModelId;
    }

    public void AfterConfigurationEdit([CanBeNull] ProfileConfiguration configuration)
    {
      if (configuration == null)
      {
        return;
      }

      if (!(configuration.Argument is MetroArgument metroArgument))
      {
        return;
      }

      metroArgument.AppUserModelId = null;
    }
  }
}
