/*
 * Declares one boolean settings entry, stored under the UnitTesting key inside
 * RiderVelriRoSettings, with a default of false.
 */
using JetBrains.Application.Settings;
using JetBrains.velriRo.RiderPlugin.Backend.Options;

namespace JetBrains.velriRo.RiderPlugin.Backend.UnitTesting;

[SettingsKey(typeof(RiderVelriRoSettings), "Unit Testing settings", KeyNameOverride = "UnitTesting")]
internal class RiderUnitTestingSettings
{
  [SettingsEntry(false, "Keep intermediate coverage results")]
  public readonly bool KeepIntermediateCoverageResults;
}
