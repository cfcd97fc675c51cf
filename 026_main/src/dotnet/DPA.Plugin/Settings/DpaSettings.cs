/*
 * Declares the plugin's settings key: enabled flags for normal runs (default true) and for
 * debugging (default false), per-issue-type thresholds in bytes, and include and exclude filter
 * maps. The static expressions name each entry for settings-store calls, as the filter and
 * threshold components use them.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using DPA.Plugin.Model;
using JetBrains.Application.Settings;

namespace DPA.Plugin.Settings;

[SettingsKey(typeof(Missing), "DPA Settings")]
public class DpaSettings
{
    [SettingsEntry(true, "Is DPA enabled ")]
    public bool IsEnabled;

    [SettingsEntry(false, "Is DPA enabled while debugging")]
    public bool IsEnabledInDebug;

    [SettingsIndexedEntry("Map of issue type to threshold in bytes")]
    public IIndexedEntry<IssueType, long> Thresholds;

    /// <summary>
    /// Keys are filter settings strings, and the bool marks whether that filter is on.
    /// </summary>
    [SettingsIndexedEntry("Include filters")]
    public IIndexedEntry<string, bool> IncludeFilters;

    [SettingsIndexedEntry("Exclude filters")]
    public IIndexedEntry<string, bool> ExcludeFilters;

    public static readonly Expression<Func<DpaSettings, bool>> IsEnabledExpr = key => key.IsEnabled;
    public static readonly Expression<Func<DpaSettings, bool>> IsEnabledInDebugExpr = key => key.IsEnabledInDebug;
    public static readonly Expression<Func<DpaSettings, IIndexedEntry<IssueType, long>>> ThresholdsExpr = pc => pc.Thresholds;
    public static readonly Expression<Func<DpaSettings, IIndexedEntry<string, bool>>> IncludeFiltersExpr = key => key.IncludeFilters;
    public static readonly Expression<Func<DpaSettings, IIndexedEntry<string, bool>>> ExcludeFiltersExpr = key => key.ExcludeFilters;
}
