/*
 * Supplies default core and PdbServer log masks from application-wide settings. Each override
 * reads its setting string, trims it, returns null when nothing is left, and otherwise splits it
 * on semicolons and hands the pieces to the matching parser inside Logger.CatchSilent.
 */
using System;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.velriRo.ClientCore.ProfilerLauncher.Model;
using JetBrains.velriRo.RiderPlugin.Backend.Options;
using JetBrains.velriRo.Shared.Logging;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Windows.Options;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.velriRo.RiderPlugin.Backend.ProfilerLauncher
{
  [ShellComponent]
  internal class RiderCoverageConfigurationFactory : ConfigurationFactory
  {
    /// <summary>
    /// For example, "Alpha;;Beta" splits into "Alpha" and "Beta", because RemoveEmptyEntries drops
    /// the empty piece between the doubled separators.
    /// </summary>
    private static readonly char[] ourLogMaskSeparator = {';'};

    private readonly IContextBoundSettingsStoreLive myContextBoundSettingsStore;

    public RiderCoverageConfigurationFactory(Lifetime lifetime, ISettingsStore settingsStore,
                                             ILoggerProvider loggerProvider) : base(loggerProvider)
    {
      // This is a live binding held for the component's lifetime, so every call reads the current
      // stored value.
      myContextBoundSettingsStore =
        settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide);
    }

    protected override CoreLogMask? GetDefaultCoreLogMask()
    {
      var coreLogMasks = myContextBoundSettingsStore
        .GetValue((RiderCoverageProfilerSettings o) => o.CoreLogMasks)
        ?.Trim();

      // The setting's default is an empty string, and a whitespace-only value is empty after
      // trimming; both return null, so no default core mask is supplied.
      if (coreLogMasks.IsNullOrEmpty())
        return null;

      return Logger.CatchSilent(() =>
        CoreLogMaskParser.Parse(coreLogMasks.Split(ourLogMaskSeparator, StringSplitOptions.RemoveEmptyEntries)));
    }

    protected override PdbServerLogMask? GetDefaultPdbServerLogMask()
    {
      var pdbServerLogMasks = myContextBoundSettingsStore
        .GetValue((RiderCoverageProfilerSettings o) => o.PdbServerLogMasks)
        .Trim();

      if (pdbServerLogMasks.IsNullOrEmpty())
        return null;

      return Logger.CatchSilent(() =>
        PdbServerLogMaskParser.Parse(pdbServerLogMasks.Split(ourLogMaskSeparator, StringSplitOptions.RemoveEmptyEntries)));
    }
  }
}
