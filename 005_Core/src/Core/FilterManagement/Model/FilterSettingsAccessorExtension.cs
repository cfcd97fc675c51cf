/*
 * Extension methods that write filters into the FilteringSettings indexed entries. They work on
 * either a context-bound settings store or an ISettingsProvider. Each filter's settings string is
 * the key and its IsEnabled flag is the value, so a filter can be disabled without being removed.
 * Because the masks form the key, adding a filter whose masks match an existing entry writes to
 * that same key instead of creating a second entry. Coverage filters go to the exclude or include
 * list depending on the method, and attribute filters always go to the exclude attribute list.
 */
using System.Collections.Generic;
using JetBrains.Application.Settings;
using JetBrains.velriRo.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.velriRo.Interactive.Core.Settings.Model.Interface;
using JetBrains.velriRo.Workspace.Contract.Filtering;

namespace JetBrains.velriRo.Interactive.Core.FilterManagement.Model
{
  public static class FilterSettingsAccessorExtension
  {
    /// <summary>
    /// Filters are written one at a time in sequence order, so a later duplicate in the same call
    /// sets the final enabled value.
    /// </summary>
    public static void AddExcludeFilter(this IContextBoundSettingsStore settingsStore, IEnumerable<CoverageFilter> filters)
    {
      foreach (CoverageFilter filter in filters)
      {
        settingsStore.SetIndexedValue(
          FilteringSettings.ExcludeCoverageFiltersExpression,
          filter.ToSettingsString(),
          filter.IsEnabled);
      }
    }

    /// <summary>
    /// Same key format as the exclude method, but stored in the include list, so the same masks can
    /// be present in both lists.
    /// </summary>
    public static void AddIncludeFilter(this IContextBoundSettingsStore settingsStore, IEnumerable<CoverageFilter> filters)
    {
      foreach (CoverageFilter filter in filters)
      {
        settingsStore.SetIndexedValue(
          FilteringSettings.IncludeCoverageFiltersExpression,
          filter.ToSettingsString(),
          filter.IsEnabled);
      }
    }

    /// <summary>
    /// Only the class mask is used as the key, so attribute filters with equal masks share one
    /// entry.
    /// </summary>
    public static void AddAttributeFilter(this IContextBoundSettingsStore settingsStore, IEnumerable<AttributeFilter> filters)
    {
      foreach (AttributeFilter filter in filters)
      {
        settingsStore.SetIndexedValue(
          FilteringSettings.ExcludeAttributeFiltersExpression,
          filter.ToSettingsString(),
          filter.IsEnabled);
      }
    }

    /// <summary>
    /// Bare attribute names are always stored as enabled, matching how default attribute filters
    /// are written.
    /// </summary>
    public static void AddAttributeFilter(this IContextBoundSettingsStore settingsStore, IEnumerable<string> attributes)
    {
      foreach (string attribute in attributes)
      {
        settingsStore.SetIndexedValue(
          FilteringSettings.ExcludeAttributeFiltersExpression,
          attribute,
          true);
      }
    }

    /// <summary>
    /// These overloads mirror the context-bound ones and use the same keys and values, so filters
    /// written either way look the same.
    /// </summary>
    public static void AddExcludeFilter(this ISettingsProvider settingsProvider, IEnumerable<CoverageFilter> filters)
    {
      foreach (CoverageFilter filter in filters)
      {
        settingsProvider.SetIndexedValue(
          FilteringSettings.ExcludeCoverageFiltersExpression,
          filter.ToSettingsString(),
          filter.IsEnabled);
      }
    }

    public static void AddIncludeFilter(this ISettingsProvider settingsProvider, IEnumerable<CoverageFilter> filters)
    {
      foreach (CoverageFilter filter in filters)
      {
        settingsProvider.SetIndexedValue(
          FilteringSettings.IncludeCoverageFiltersExpression,
          filter.ToSettingsString(),
          filter.IsEnabled);
      }
    }

    public static void AddAttributeFilter(this ISettingsProvider settingsProvider, IEnumerable<AttributeFilter> filters)
    {
      foreach (AttributeFilter filter in filters)
      {
        settingsProvider.SetIndexedValue(
          FilteringSettings.ExcludeAttributeFiltersExpression,
          filter.ToSettingsString(),
          filter.IsEnabled);
      }
    }
  }
}
