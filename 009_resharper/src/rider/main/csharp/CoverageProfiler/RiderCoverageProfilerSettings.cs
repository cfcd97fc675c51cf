/*
 * Declares the two semicolon-separated settings under RiderVelriRoSettings that the configuration
 * factory reads. Each defaults to an empty string, which the factory treats as no mask.
 */
using JetBrains.Application.Settings;
using JetBrains.velriRo.RiderPlugin.Backend.Options;

namespace JetBrains.velriRo.RiderPlugin.Backend.ProfilerLauncher
{
  [SettingsKey(typeof(RiderVelriRoSettings), "Coverage profiler settings", KeyNameOverride = "Profiler")]
  public class RiderCoverageProfilerSettings
  {
    [SettingsEntry("", "Semicolon-separated Core log masks")]
    public readonly string CoreLogMasks;

    [SettingsEntry("", "Semicolon-separated PdbServer log masks")]
    public readonly string PdbServerLogMasks;
  }
}
