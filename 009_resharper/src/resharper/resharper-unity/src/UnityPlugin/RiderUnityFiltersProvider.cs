/*
 * Builds the coverage filters used for Unity sessions on top of the settings-based base provider.
 * Module exclusions combine the system module masks with a wildcard mask for each listed Unity,
 * Mono and test-framework prefix. A prefix is skipped when a solution assembly name also starts
 * with it, so the solution's own code stays covered. Attribute exclusions add Unity's
 * ExcludeFromCoverage attribute to those the base class returns.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.ProjectModel;
using System;
using JetBrains.velriRo.ClientCore.Filtering.Model.Interface;
using JetBrains.velriRo.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.velriRo.Interactive.Core.Filtering.Model;
using JetBrains.velriRo.Ide.Core.Filtering.Model;

namespace JetBrains.velriRo.RiderPlugin.Backend.UnitTesting.UnityPlugin
{
  [SolutionComponent]
  internal class RiderUnityFiltersProvider : SettingsBasedFiltersProviderBase, IRiderUnityFiltersProvider
  {
    /// <summary>
    /// Prefixes are compared case-insensitively, and each one that is kept becomes a mask such as
    /// "Unity.*".
    /// </summary>
    private readonly string[] myExcludeModuleNamePrefixes = new[]
    {
      "Unity.",
      "UnityEditor",
      "UnityEngine",
      "Mono.",
      "I18N",
      "nunit.",
      "netstandard",
      "JetBrains.Profiler."
    };

    private readonly ISystemModuleFiltersProvider mySystemModuleFiltersProvider;
    private readonly ISolutionAssemblyNamesTracker mySolutionAssemblyNamesTracker;

    public RiderUnityFiltersProvider(
      IFilterSettingsAccessor filterSettingsAccessor,
      ISystemModuleFiltersProvider systemModuleFiltersProvider,
      ISolutionAssemblyNamesTracker solutionAssemblyNamesTracker)
      : base(filterSettingsAccessor)
    {
      mySystemModuleFiltersProvider = systemModuleFiltersProvider;
      mySolutionAssemblyNamesTracker = solutionAssemblyNamesTracker;
    }

    protected override IEnumerable<string> GetAdditionalExcludeModuleMasks()
    {
      var excludeModuleMasks = new List<string>(mySystemModuleFiltersProvider.GetExcludeModuleMasks());

      // The names are taken once, so every prefix is checked against the same list.
      var assemblyNames = mySolutionAssemblyNamesTracker.AssemblyNames.ToArray();
      foreach (var prefix in myExcludeModuleNamePrefixes)
      {
        var solutionAssemblyMatched = false;
        foreach (var assemblyName in assemblyNames)
        {
          if (assemblyName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
          {
            solutionAssemblyMatched = true;
            break;
          }
        }

        // Example: a solution assembly named unity.Game matches "Unity." when case is ignored, so
        // "Unity.*" is left out and that assembly is not excluded.
        if (!solutionAssemblyMatched)
          excludeModuleMasks.Add(prefix + "*");
      }
      
      return excludeModuleMasks;
    }

    protected override IEnumerable<string> GetAdditionalAttributeClassMasks()
    {
      return new List<string>(base.GetAdditionalAttributeClassMasks())
      {
        "UnityEngine.TestTools.ExcludeFromCoverage"
      };
    }
  }
}
