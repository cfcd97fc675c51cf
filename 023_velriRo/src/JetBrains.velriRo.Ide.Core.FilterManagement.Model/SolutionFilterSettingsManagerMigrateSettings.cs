/*
 * Feeds the shared filter migration with the obsolete FilterSettingsManagerSettings key and its
 * coverage and attribute XML entries. This lets the base class read the old solution filter
 * settings. It passes an empty exclusion list, so no attribute is left out during migration.
 */
using System.Collections.Generic;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Upgrade;
using JetBrains.velriRo.Interactive.Core.FilterManagement.Migration;
using JetBrains.Util;

namespace JetBrains.velriRo.Ide.Core.FilterManagement.Model
{
  [MigrateSettings]
  public class SolutionFilterSettingsManagerMigrateSettings : BaseFilterSettingsManagerMigrateSettings
  {
    protected override SettingsKey GetSettingsKey(ISettingsSchema schema)
    {
      return schema.GetKey<FilterSettingsManagerSettings>();
    }

    protected override SettingsScalarEntry GetCoverageFilterEntry(ISettingsSchema schema)
    {
      // The schema resolves the scalar entry from the expression declared on the settings class.
      return schema.GetScalarEntry<FilterSettingsManagerSettings, string>(FilterSettingsManagerSettings.CoverageFilter);
    }

    protected override SettingsScalarEntry GetAttributeFilterEntry(ISettingsSchema schema)
    {
      return schema.GetScalarEntry<FilterSettingsManagerSettings, string>(FilterSettingsManagerSettings.AttributeFilter);
    }

    protected override IEnumerable<string> GetExcludedAttributes()
    {
      return EmptyList<string>.Enumerable;
    }
  }
}
