/*
 * Passes the user's test runner environment variables into the preloaded coverage runner
 * configuration. Changes to the EnvironmentVariables setting flow into a dedicated reconfiguration
 * signal, and AdjustConfiguration writes the current variables as an array of name/value tuples.
 */
using System;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.Metadata.Access;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.Util;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model
{
  [SolutionComponent]
  internal class EnvironmentVariablesPreloadedRunnerConfigurator: IPreloadedCoverageTaskRunnerConfigurator
  {
    private readonly IUnitTestRunnerSettings myTestRunnerSettings;

    public EnvironmentVariablesPreloadedRunnerConfigurator(Lifetime lifetime, IUnitTestingSettings unitTestingSettings)
    {
      // The signal is bound to the component lifetime, so the subscription below stops when the
      // solution component is disposed.
      ReconfigurationRequired = new SimpleSignal(lifetime, "EnvironmentVariablesPreloadedRunnerConfigurator.ReconfigurationRequired");
      myTestRunnerSettings = unitTestingSettings.TestRunner;
      myTestRunnerSettings.EnvironmentVariables.Change.FlowInto(lifetime, ReconfigurationRequired);
    }

    public void AdjustConfiguration(PreloadedCoverageTaskRunnerConfiguration runnerConfiguration)
    {
      // When the setting holds null, a shared empty array is stored instead, so
      // AdditionalEnvironment is never null after adjustment; otherwise the current value is
      // copied into an array.
      runnerConfiguration.AdditionalEnvironment = myTestRunnerSettings.EnvironmentVariables.Value?.ToArray() ?? EmptyArray<Tuple<string, string>>.Instance;
    }

    public ISimpleSignal ReconfigurationRequired { get; }
  }
}
