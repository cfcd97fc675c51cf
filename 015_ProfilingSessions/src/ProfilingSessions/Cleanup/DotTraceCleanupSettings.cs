/*
 * Declares a settings key for profiling-session cleanup options, with defaults: auto-save enabled,
 * both thresholds and the last manual cleanup value zero, and cleanup mode one.
 */
using System.Reflection;
using JetBrains.Application.Settings;

namespace JetBrains.Profiler.ProfilingSessions.Cleanup
{
  [SettingsKey(typeof(Missing), "DotTrace cleanup settings")]
  public class DotTraceCleanupSettings
  {
    [SettingsEntry(true, "Enable auto-save")]
    public bool IsAutoSaveEnabled;

    [SettingsEntry(0, "Days before session will be deleted")]
    public int CleanupThreshhold;

    [SettingsEntry(0, "Internal storage size to not exceed")]
    public int CleanupSizeThreshhold;

    [SettingsEntry(0, "Last time when user cleaned up sessions")]
    public long LastManualCleanupDate;
    [SettingsEntry(1, "Cleanup mode")]
    public int CleanupMode;
  }
}
