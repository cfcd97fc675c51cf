/*
 * Supplies the profiling configuration for a session, preferring one selected in the Rider
 * frontend over the base class's own. A solution registers its host through
 * RegisterSolutionDependencies for the span of a lifetime. While a host is registered,
 * GetProfileConfiguration maps the session source to the host's active attach or profile
 * configuration id, looks that id up in the store manager, and applies the host's core log mask to
 * the stored configuration. With no host, no id, or no stored match, the base result is returned
 * instead.
 */
using System;
using System.Diagnostics;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.DotTrace.Ide.Core.Common.ShellComponents.Profiling;
using JetBrains.DotTrace.Ide.Rider.ProfilingConfigurations;
using JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local;
using JetBrains.Lifetimes;
using JetBrains.Platform.RdFramework.Base;
using JetBrains.Platform.RdFramework.Util;
using JetBrains.ProjectModel;
using JetBrains.Rider.Model;
using JetBrains.Serialization;

namespace JetBrains.DotTrace.Ide.Rider.ShellComponents
{
  [ShellComponent]
  public class RiderActiveProfileConfiguration : ProfileConfigurationManagerBase
  {
    [NotNull] private readonly ConfigurationStoreManager myStoreManager;
    [CanBeNull] private RiderDotTraceHost myCurrentHost;


    public RiderActiveProfileConfiguration([NotNull] MetroAppUserModelIdHelper metroAppUserModelIdHelper,
      [NotNull] IProfileConfigurationEditor profileConfigurationEditor, [NotNull] ICanStartProfiling canStartProfiling,
      ConfigurationStoreManager storeManager) :
      base(metroAppUserModelIdHelper, profileConfigurationEditor, canStartProfiling)
    {
      myStoreManager = storeManager;
    }

    protected override Profiler.Configuration.ProfileConfiguration GetProfileConfiguration(ConfigurationSource source)
    {
      // The field is read once into a local, so the checks and the later use all work on the same
      // host even if the lifetime clears the field in between.
      var host = myCurrentHost;
      if (host == null)
        return base.GetProfileConfiguration(source);

      ConfigurationId configurationId = GetConfigurationId(source, host);
      // An id that the store does not hold also falls back to the base, and this check keeps the
      // First call in CreateConfiguration from running without a match.
      if (configurationId == null ||
          !myStoreManager.AllConfigurations.Value.Any(c => c.ConfigurationId.Equals(configurationId)))
        return base.GetProfileConfiguration(source);

      var profileConfiguration = CreateConfiguration(configurationId);
      AddCoreOptions(profileConfiguration, host.RdHost.CoreLogOptions.Value);
      return profileConfiguration;
    }

    [CanBeNull]
    private static ConfigurationId GetConfigurationId(ConfigurationSource source, RiderDotTraceHost host)
    {
      ConfigurationId configurationId = null;
      // Sources not listed here leave the id null, which sends GetProfileConfiguration to the base
      // configuration.
      switch (source)
      {
        case ConfigurationSource.Attach:
        case ConfigurationSource.FromFeature:
          configurationId = host.RdHost.ActiveAttachConfiguration.Value;
          break;
        case ConfigurationSource.Process:
        case ConfigurationSource.StandaloneProfile:
        case ConfigurationSource.FromAs:
        case ConfigurationSource.UnitTestPerformance:
          configurationId = host.RdHost.ActiveProfileConfiguration.Value;
          break;
      }

      return configurationId;
    }

    [NotNull]
    private Profiler.Configuration.ProfileConfiguration CreateConfiguration([NotNull] ConfigurationId configurationId)
    {
      // First throws when nothing matches, so callers must check the id against the store
      // beforehand, as GetProfileConfiguration does.
      var configuration = myStoreManager.AllConfigurations.Value
        .First(c => c.ConfigurationId.Equals(configurationId));

      var profileConfiguration = configuration.Configuration;
      return profileConfiguration;
    }

    private static void AddCoreOptions(Profiler.Configuration.ProfileConfiguration profileConfiguration,
      [CanBeNull] string rdHostCoreLogOptions)
    {
      long coreLogMask;
      // A null, empty or non-numeric option string leaves the core options untouched; a string
      // such as "5" becomes log mask 5.
      if (!long.TryParse(rdHostCoreLogOptions, out coreLogMask))
        return;

      // Existing Windows core options are reused so that their other settings survive; any other
      // type, or none at all, is replaced by new options.
      var options = profileConfiguration.CoreOptions as Profiler.Windows.Options.CoreOptions ??
                    new Profiler.Windows.Options.CoreOptions();
      options.CoreLogMask = (Profiler.Windows.Options.CoreLogMask) coreLogMask;
      profileConfiguration.CoreOptions = options;
    }

    public void RegisterSolutionDependencies(Lifetime lifetime, [CanBeNull] RiderDotTraceHost host)
    {
      // This throws even when the new host is null, so a second registration needs the first
      // lifetime to end first.
      if (myCurrentHost != null)
        throw new InvalidOperationException("Host already registered");
      if (host == null)
        return;

      // The host stays current only for the lifetime; when it ends, the field is cleared and a new
      // host can be registered.
      lifetime.Bracket(() => myCurrentHost = host, () => { myCurrentHost = null; });
    }
  }
}
