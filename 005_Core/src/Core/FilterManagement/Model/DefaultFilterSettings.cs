/*
 * Supplies the built-in default values for FilteringSettings. When the defaults are initialised,
 * each attribute name from the provider is written as an exclude attribute filter entry. The name
 * is the key and true is the value, the same shape used when users add attribute filters.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Implementation;
using JetBrains.velriRo.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.Util;

namespace JetBrains.velriRo.Interactive.Core.FilterManagement.Model
{
  [DefaultSettings(typeof (FilteringSettings))]
  internal class DefaultFilterSettings : HaveDefaultSettings
  {
    [NotNull] private readonly DefaultFilterSettingsProvider myDefaultFilterSettingsProvider;

    public DefaultFilterSettings(
      DefaultFilterSettingsProvider defaultFilterSettingsProvider,
      ISettingsSchema settingsSchema,
      ILogger logger)
      : base(settingsSchema, logger)
    {
      myDefaultFilterSettingsProvider = defaultFilterSettingsProvider;
    }

    public override string Name => "Default coverage filtering settings";

    public override void InitDefaultSettings(ISettingsStorageMountPoint mountPoint)
    {
      foreach (var filter in GetAttributeFilters())
      {
        // The value true marks the filter as enabled. A name that appears twice is written to the
        // same key, so it ends up as a single entry.
        SetIndexedValue(mountPoint, FilteringSettings.ExcludeAttributeFiltersExpression, filter, true);
      }
    }

    private IEnumerable<string> GetAttributeFilters()
    {
      return myDefaultFilterSettingsProvider.GetAttributeFilters();
    }
  }
}
