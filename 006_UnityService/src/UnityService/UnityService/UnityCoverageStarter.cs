/*
 * Builds a coverage configuration that launches the Unity editor with the path, arguments and
 * filters from the config parameters, then starts profiling with it and registers the results
 * handler for its events. The configuration factory and the profiler launcher are both resolved
 * from the host's container, so the host's components must already be registered.
 */
using JetBrains.velriRo.ClientCore.ProfilerLauncher.Model.Interface;
using JetBrains.velriRo.Shared.VelriRoHost;
using JetBrains.velriRo.UnityService.Parameters;
using JetBrains.Profiler.Configuration.Options;
using JetBrains.ProfilingInstance;

namespace JetBrains.velriRo.UnityService {
  internal static class UnityCoverageStarter {
    public static IProfilingInstance StartCoverage(
      UnityServiceConfigParameters configParameters, IVelriRoHost host,
      IProfilerResultsHandler coverageResultsHandler) {
      var container = host.GetContainer();
      var configurationFactory = container.GetComponent<IConfigurationFactory>();
      var profilerLauncher = container.GetComponent<IProfilerLauncher>();

      var coverageConfiguration = configurationFactory.CreateConfiguration(ConfigurationContext.Stopper);
      coverageConfiguration.SetUnityArgument(configParameters.UnityPath, configParameters.UnityArgs);
      coverageConfiguration.SetControlKindSettings(ControlKind.Pause);
      coverageConfiguration.SetDebugAllowed(true);
      coverageConfiguration.SetFilters(configParameters.CoverageFilters);
      coverageConfiguration.SetAttributeFilters(configParameters.AttributeFilters);
      // CoreConfiguration is nullable; when it is absent, the configuration keeps whatever the
      // factory set.
      if (configParameters.CoreConfiguration != null)
        coverageConfiguration.SetCoreConfiguration(configParameters.CoreConfiguration.Value);

      // The program reads the Unity process id from the returned instance.
      return profilerLauncher.StartProfiling(coverageConfiguration, coverageResultsHandler);
    }
  }
}
