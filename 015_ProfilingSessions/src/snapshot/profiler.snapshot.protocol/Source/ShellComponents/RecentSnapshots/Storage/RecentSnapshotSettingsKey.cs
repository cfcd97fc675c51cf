/*
 * Describes the settings schema for one recent snapshot entry, stored as an indexed settings key
 * with a string index. It covers the index file path, name, favorite flag, access and run times,
 * state, visibility and process details.
 */
using System;
using System.Reflection;
using JetBrains.Application.Settings;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Util;

namespace JetBrains.Profiler.ProfilingSessions.ShellComponents.RecentSnapshots.Storage
{
  [SettingsIndexedKey(typeof(Missing), "Recent Snapshot info", typeof(string))]
  public class RecentSnapshotSettingsKey
  {
    [SettingsEntry(null, "IndexFilePath")]
    public FileSystemPath IndexFilePath { get; set; }


    [SettingsEntry(null, "Name")]
    public string Name { get; set; }


    [SettingsEntry(null, "IsFavorite")]
    public bool IsFavorite { get; set; }


    [SettingsEntry(null, "LastAccessDateUtc")]
    public DateTime LastAccessDateUtc { get; set; }


    [SettingsEntry(null, "StartTimeUtc")]
    public DateTime StartTimeUtc { get; set; }


    [SettingsEntry(null, "EndTimeUtc")]
    public DateTime EndTimeUtc { get; set; }


    [SettingsEntry(RecentSnapshotState.None, "State")]
    public RecentSnapshotState State { get; set; }


    /// <summary>
    /// Defaults to true, so an entry without a stored value is shown in the recent list.
    /// </summary>
    [SettingsEntry(true, "ShowInList")]
    public bool ShowInList { get; set; }


    [SettingsEntry(null, "ProcessName")]
    public string ProcessName { get; set; }


    [SettingsEntry(null, "CommandLine")]
    public string CommandLine { get; set; }


    [SettingsEntry(null, "ConfigurationXml")]
    public string ConfigurationXml { get; set; }


    [SettingsEntry(null, "Modules")]
    public string Modules { get; set; }
  }
}
