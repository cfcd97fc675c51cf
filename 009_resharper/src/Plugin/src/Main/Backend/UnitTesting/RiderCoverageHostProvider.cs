/*
 * Offers coverage as a unit-test host provider and narrows when it is available. The base coverage
 * provider decides first, and only its PossiblyAvailable answer is handed to the injected
 * availability checker, whose verdict replaces it. Every other base answer is returned unchanged.
 */
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.velriRo.ClientCore.ProfilerLauncher.Model.Interface;
using JetBrains.velriRo.ClientCore.Workspaces.Model.Interface;
using JetBrains.velriRo.DataAccess.SnapshotCore.Dal.Interface;
using JetBrains.velriRo.Ide.Core.EvaluationTracker.Model.Interface;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.HostProvider;
using JetBrains.ReSharper.Host.Features.UnitTesting;
using JetBrains.ReSharper.UnitTestFramework;

namespace JetBrains.velriRo.RiderPlugin.Backend.UnitTesting;

[UnitTestHostProvider]
[UnitTestHostProviderDescriptor]
internal class RiderCoverageHostProvider : CoverageHostProvider
{
  public RiderCoverageHostProvider([NotNull] IWorkspaceFactory workspaceFactory,
    [NotNull] IConfigurationFactory configurationFactory,
    [NotNull] IConfiguratorFacade configuratorFacade,
    [NotNull] IEvaluationTrackerFacade evaluationTrackerFacade,
    [NotNull] IProfilerLauncher profilerLauncher, [NotNull] ISettingsStore settingsStore,
    [NotNull] ICoverageSnapshotManager coverageSnapshotManager, [NotNull] IThreading threading,
    [NotNull] IRiderUnitTestCoverageAvailabilityChecker availabilityChecker)
    : base(workspaceFactory, configurationFactory, configuratorFacade, evaluationTrackerFacade,
      profilerLauncher, settingsStore, coverageSnapshotManager, threading)
  {
    myAvailabilityChecker = availabilityChecker;
  }

  /// <summary>
  /// Consulted only for elements the base provider rates as PossiblyAvailable.
  /// </summary>
  [NotNull] private readonly IRiderUnitTestCoverageAvailabilityChecker myAvailabilityChecker;

  public override HostProviderAvailability GetAvailability(IUnitTestElement element)
  {
    var availability = base.GetAvailability(element);
    // For example, if the base says PossiblyAvailable and the checker answers otherwise, the
    // checker's answer is returned; a definite base answer never reaches the checker.
    if (availability == HostProviderAvailability.PossiblyAvailable)
      availability = myAvailabilityChecker.GetAvailability(element);
    return availability;
  }
}
