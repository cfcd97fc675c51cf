/*
 * Declares an obsolete settings key holding the coverage and attribute filters as two XML strings,
 * with expression accessors that let migration code find each entry in the settings schema.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using JetBrains.Application.Settings;

namespace JetBrains.velriRo.Ide.Core.FilterManagement.Model
{
  [SettingsKey(typeof(Missing), "Solution-based coverage and attribute filters' settings")]
  [Obsolete("Just only for migration. Use FilteringSettings.")]
  public class FilterSettingsManagerSettings
  {
    [SettingsEntry(defaultValue: "", description: "Coverage filters")]
    public readonly string CoverageFilterXml;

    [SettingsEntry(defaultValue: "", description: "Attribute filters")]
    public readonly string AttributeFilterXml;

    /// <summary>
    /// Settings schema lookups take this expression to resolve the entry, so it must keep pointing
    /// at the matching field.
    /// </summary>
    public static Expression<Func<FilterSettingsManagerSettings, string>> CoverageFilter = key => key.CoverageFilterXml;

    public static Expression<Func<FilterSettingsManagerSettings, string>> AttributeFilter =
      key => key.AttributeFilterXml;
  }
}
