/*
 * Declares the settings key chain Profilers, then Common, under which ConfigurationsStore is
 * registered.
 */
using System.Reflection;
using JetBrains.Application.Settings;

namespace JetBrains.Profiler.Configurations
{
	[SettingsKey(typeof(Missing), "Profilers")]
	public class ProfilersSettings
  {
  }


  [SettingsKey(typeof(ProfilersSettings), "Common")]
  public class CommonSettings
  {
  }
}
