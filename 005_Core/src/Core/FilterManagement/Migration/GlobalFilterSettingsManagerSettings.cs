/*
 * Obsolete settings key that holds the legacy global coverage and attribute filters as raw
 * strings, kept only so migration can read them. The two static expressions pick out the XML
 * strings for settings lookups. Warning 618 is suppressed because the class refers to obsolete
 * members while being declared obsolete itself.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using JetBrains.Application.Settings;

namespace JetBrains.velriRo.Interactive.Core.FilterManagement.Migration
{
#pragma warning disable 618
  [Obsolete("Just only for migration. Use FilteringSettings.")]
  [SettingsKey(typeof(Missing), "Global coverage and attribute filters' settings")]
  internal class GlobalFilterSettingsManagerSettings
  {
    [SettingsEntry("", "Coverage filters")]
    public readonly string CoverageFilterXml;

    [SettingsEntry("", "Attribute filters")]
    public readonly string AttributeFilterXml;

    [SettingsEntry("", "Applied default attribute filters")]
    public readonly string AppliedDefaultAttributeFilterString;

    public static Expression<Func<GlobalFilterSettingsManagerSettings, string>> CoverageFilter = key => key.CoverageFilterXml;

    public static Expression<Func<GlobalFilterSettingsManagerSettings, string>> AttributeFilter = key => key.AttributeFilterXml;
  }
#pragma warning restore 618
}
