/*
 * Declares application-wide general options under the environment settings root, each with its
 * default. Most flags are on by default; workspace host debugging and parallel test coverage are
 * off.
 */
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.WellKnownRootKeys;

namespace JetBrains.velriRo.Interactive.Core.Settings.Model.Interface
{
  [SettingsKey(typeof(EnvironmentSettings), "General settings")]
  public class GeneralSettingsKey
  {
    [SettingsEntry(true, "Whether to ask user to save unsaved snapshots")]
    public readonly bool AskUserForSnapshotSave;

    /// <summary>
    /// WorkspaceHostProcessParameters reads this flag live for its DebugModeEnabled value.
    /// </summary>
    [SettingsEntry(false, "Enable internal workspace host debug")]
    public readonly bool EnableWorkspaceHostDebugInternal;

    [SettingsEntry(true, "Auto map source files paths in snapshots")]
    public readonly bool EnableSnapshotFilesMapping;

    /// <summary>
    /// Value is in milliseconds, so the default 16000 means 16 seconds.
    /// </summary>
    [SettingsEntry(16000, "Workspace host initialization timeout period (in milliseconds)")]
    public readonly int WorkspaceHostInitializationTimeout;

    [SettingsEntry(true, "Use preloaded Unit Test runners")]
    public readonly bool UsePreloadedCoverageTaskRunners;

    [SettingsEntry(false, "Cover tests in parallel")]
    public readonly bool CoverTestsInParallel;

    [SettingsEntry(true, "Enable updates tracking")]
    public readonly bool EnableUpdatesTracking;

    [SettingsEntry(true, "Use NGen images if supported")]
    public readonly bool UseNGenImages;
  }
}
