/*
 * Supplies the coverage filters used when covering an application. It takes the settings-based
 * filters from its base and, while the exclude-system-assemblies flag is on, adds the system
 * module masks to the exclude filters. The flag is read from the application-wide settings on each
 * call, so a change applies to the next request.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.velriRo.ClientCore.Filtering.Model.Interface;
using JetBrains.velriRo.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.velriRo.Interactive.Core.Filtering.Model.Interface;

namespace JetBrains.velriRo.Interactive.Core.Filtering.Model
{
  [ShellComponent]
  public class CoverApplicationFiltersProvider : SettingsBasedFiltersProviderBase,
                                                 ICoverApplicationFiltersProvider
  {
    private readonly ISettingsStore mySettingsStore;

    private readonly ISystemModuleFiltersProvider mySystemModuleFiltersProvider;

    public CoverApplicationFiltersProvider(
      [NotNull] ISettingsStore settingsStore,
      [NotNull] IFilterSettingsAccessor filterSettingsAccessor,
      [NotNull] ISystemModuleFiltersProvider systemModuleFiltersProvider)
      : base(filterSettingsAccessor)
    {
      mySettingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
      mySystemModuleFiltersProvider =
        systemModuleFiltersProvider ?? throw new ArgumentNullException(nameof(systemModuleFiltersProvider));
    }

    protected override IEnumerable<string> GetAdditionalExcludeModuleMasks()
    {
      // A transient application-wide binding, so solution-level layers play no part in this flag.
      var settings = mySettingsStore.BindToContextTransient(ContextRange.ApplicationWide);

      if (settings.GetValue(FilteringSettings.ExcludeSystemAssembliesExpression))
      {
        // The base masks are copied first and the system masks appended. With the base's empty
        // default, only the system masks remain; with the flag off, the base masks are returned
        // unchanged.
        var excludeModuleMasks = new List<string>(base.GetAdditionalExcludeModuleMasks());
        excludeModuleMasks.AddRange(mySystemModuleFiltersProvider.GetExcludeModuleMasks());
        return excludeModuleMasks;
      }

      return base.GetAdditionalExcludeModuleMasks();
    }
  }
}
