/*
 * Declares the coverage filtering settings key under the environment settings. It holds three
 * flags with defaults and four indexed lists keyed by filter or mask text, each with an enabled
 * flag. The static expressions are the typed handles that other code passes to `GetValue` and
 * `GetIndexedEntry` to reach these entries without naming the fields.
 */
using System;
using System.Linq.Expressions;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.WellKnownRootKeys;

namespace JetBrains.velriRo.Interactive.Core.FilterManagement.Model.Interface
{
  [SettingsKey(typeof (EnvironmentSettings), "Coverage filtering settings")]
  public class FilteringSettings
  {
    /// <summary>
    /// On by default; when set, `CoverApplicationFiltersProvider` appends the system module masks
    /// to the exclude filters.
    /// </summary>
    [SettingsEntry(true, "Exclude system assemblies")]
    public readonly bool ExcludeSystemAssemblies;

    [SettingsEntry(true, "Exclude non-solution assemblies")]
    public readonly bool ExcludeNonSolutionAssemblies;

    [SettingsEntry(false,
      "If enabled, auto properties will not be taken into account in coverage results")]
    public readonly bool HideAutoProperties;

    /// <summary>
    /// Keys are filter strings and values are whether each one is active; readers in this code keep
    /// only entries whose value is true.
    /// </summary>
    [SettingsIndexedEntry("Include coverage filters")]
    public IIndexedEntry<string, bool> IncludeCoverageFilters;

    [SettingsIndexedEntry("Exclude coverage filters")]
    public IIndexedEntry<string, bool> ExcludeCoverageFilters;

    [SettingsIndexedEntry("Exclude attribute filters")]
    public IIndexedEntry<string, bool> ExcludeAttributeFilters;

    /// <summary>
    /// Each key is a file or directory mask; `FilterableCoverageTreeFeaturePresenter` passes the
    /// enabled ones to its documents filter.
    /// </summary>
    [SettingsIndexedEntry("Files and directories masks to exclude from coverage results")]
    public IIndexedEntry<string, bool> FileMasksToExclude;

    public static readonly Expression<Func<FilteringSettings, bool>>
      ExcludeSystemAssembliesExpression = key => key.ExcludeSystemAssemblies;

    public static readonly Expression<Func<FilteringSettings, bool>>
      ExcludeNonSolutionAssembliesExpression = key => key.ExcludeNonSolutionAssemblies;

    public static readonly Expression<Func<FilteringSettings, bool>>
      HideAutoPropertiesExpression = key => key.HideAutoProperties;

    public static readonly Expression<Func<FilteringSettings, IIndexedEntry<string, bool>>>
      IncludeCoverageFiltersExpression = key => key.IncludeCoverageFilters;

    public static readonly Expression<Func<FilteringSettings, IIndexedEntry<string, bool>>>
      ExcludeCoverageFiltersExpression = key => key.ExcludeCoverageFilters;

    public static readonly Expression<Func<FilteringSettings, IIndexedEntry<string, bool>>>
      ExcludeAttributeFiltersExpression = key => key.ExcludeAttributeFilters;

    /// <summary>
    /// The handle's name differs from the field's; it is the one used to reach
    /// `FileMasksToExclude`.
    /// </summary>
    public static readonly Expression<Func<FilteringSettings, IIndexedEntry<string, bool>>>
      FileMasksExpression = key => key.FileMasksToExclude;
  }
}
