/*
 * Carries the application-wide "use NGen images" setting into the preloaded coverage runner
 * configuration. The setting is bound as a live property, each change fires the reconfiguration
 * signal, and AdjustConfiguration copies the property's current value into the configuration.
 */
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.velriRo.Interactive.Core.Settings.Model.Interface;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model
{
  [SolutionComponent]
  internal class NgenPreloadedRunnerConfigurator : IPreloadedCoverageTaskRunnerConfigurator
  {
    private readonly IProperty<bool> myUseNgen;

    public NgenPreloadedRunnerConfigurator(Lifetime lifetime, ISettingsStore settingsStore, ILogger logger)
    {
      // The binding uses the application-wide context, so solution-level settings layers do not
      // affect this flag.
      var scope = settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide);
      myUseNgen = scope.GetValueProperty<GeneralSettingsKey, bool>(lifetime, key => key.UseNGenImages);
      ReconfigurationRequired = new SimpleSignal(lifetime, "NgenPreloadedRunnerConfigurator.ReconfigurationRequired");

      // Every change of the flag fires a reconfiguration request, whatever the new value is.
      myUseNgen.Change.Advise_NoAcknowledgement(lifetime, _ => { ReconfigurationRequired.Fire(); });

      // Firings are logged for the component lifetime, which helps trace why a runner was
      // reconfigured.
      ReconfigurationRequired.LogFirings(lifetime, logger);
    }

    public ISimpleSignal ReconfigurationRequired { get; }

    public void AdjustConfiguration(PreloadedCoverageTaskRunnerConfiguration runnerConfiguration)
    {
      runnerConfiguration.UseNgenImages = myUseNgen.Value;
    }
  }
}
