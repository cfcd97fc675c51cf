/*
 * Declares a settings key holding profiling configurations as integer-indexed string entries.
 */
using System.Reflection;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;

namespace JetBrains.DotTrace.Ide.Core.Common.Settings
{
  [SettingsKey(typeof(Missing), "Profiling Settings")]
  public class ProfilingSettings
  {
    [SettingsIndexedEntry("Profiling settings")]
    public IIndexedEntry<int, string> Configurations;
  }
}
