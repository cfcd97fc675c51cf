/*
 * Declares the continuous-testing settings key under the environment settings root. Each field's
 * default comes from its SettingsEntry attribute: triggering on build, building test projects
 * automatically, PSI-based change detection and the status-bar indicator are on by default, while
 * shadow-copying all files is off. The two static expressions name the trigger-mode and build-mode
 * entries, so code can refer to those entries directly.
 */
using System;
using System.Linq.Expressions;
using JetBrains.Application.Settings;

#nullable enable

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting.Settings
{
  [SettingsKey(typeof (JetBrains.Application.Settings.WellKnownRootKeys.EnvironmentSettings), "Continuous testing")]
  public class ContinuousTestingSettings
  {
    public static readonly Expression<Func<ContinuousTestingSettings, ContinuousTestingTriggerMode>> TriggerModeExpression =
      settings => settings.TriggerMode;

    public static readonly Expression<Func<ContinuousTestingSettings, ContinuousTestingBuildMode>> BuildModeExpression =
      settings => settings.BuildMode;
    
    [SettingsEntry(true, "Show Status Bar Indicator")]
    public readonly bool ShowStatusBarIndicator;

    [SettingsEntry(ContinuousTestingTriggerMode.OnBuild, "Continuous Testing Trigger Mode")]
    public readonly ContinuousTestingTriggerMode TriggerMode;

    [SettingsEntry(ContinuousTestingBuildMode.TestProjects, "Automatic build mode")]
    public readonly ContinuousTestingBuildMode BuildMode;

    [SettingsEntry(false, "Shadow Copy All Files")]
    public readonly bool ShadowCopyAllFiles;

    [SettingsEntry(true, "Use PSI-based changes detection")]
    public readonly bool UsePsiBasedChangesDetection;

    [SettingsEntry(true, "Show run new and outdated mode description")]
    public readonly bool ShowRunNewAndOutdatedModeDescription;
  }
}
