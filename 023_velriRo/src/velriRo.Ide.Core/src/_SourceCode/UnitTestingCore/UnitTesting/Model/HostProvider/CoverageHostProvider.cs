/*
 * Supplies the "Cover" unit-test host: it reports whether a test element can be run under coverage
 * and builds the host controller that does so. GetAvailability(element) first defers to the
 * parameterless GetAvailability, then checks the element's test provider, operating system and
 * target framework. CreateHostController runs once per launch. It combines services injected into
 * the provider with components fetched from the launch's solution and passes them all into one
 * CoverageTaskRunnerHostController. The remaining members are fixed values that identify the host.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Processes;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.Common.UnitTesting.HostController;
using JetBrains.velriRo.ClientCore.ProfilerLauncher.Model.Interface;
using JetBrains.velriRo.ClientCore.Workspaces.Model.Interface;
using JetBrains.velriRo.DataAccess.SnapshotCore.Dal.Interface;
using JetBrains.velriRo.Ide.Core.EvaluationTracker.Model.Interface;
using JetBrains.velriRo.Ide.Core.Resources;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.HostProvider;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.DataContext;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.UI.Icons;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.HostProvider
{
  /// <summary>
  /// Registered as a unit-test host provider and descriptor, so the test framework can find it and
  /// list it alongside the other hosts.
  /// </summary>
  [UnitTestHostProvider, UnitTestHostProviderDescriptor]
  public class CoverageHostProvider : ICoverageHostProvider
  {
    /// <summary>
    /// The fields hold services shared across all launches; CreateHostController forwards each of
    /// them unchanged to every controller it builds.
    /// </summary>
    [NotNull] private readonly IWorkspaceFactory myWorkspaceFactory;
    [NotNull] private readonly IConfigurationFactory myConfigurationFactory;
    [NotNull] private readonly IConfiguratorFacade myConfiguratorFacade;
    [NotNull] private readonly IEvaluationTrackerFacade myEvaluationTrackerFacade;
    [NotNull] private readonly IProfilerLauncher myProfilerLauncher;
    [NotNull] private readonly ISettingsStore mySettingsStore;
    [NotNull] private readonly ICoverageSnapshotManager myCoverageSnapshotManager;
    [NotNull] private readonly IThreading myThreading;

    /// <summary>
    /// A null argument throws ArgumentNullException here, so the fields are guaranteed non-null for
    /// the object's whole lifetime.
    /// </summary>
    public CoverageHostProvider(
      [NotNull] IWorkspaceFactory workspaceFactory,
      [NotNull] IConfigurationFactory configurationFactory,
      [NotNull] IConfiguratorFacade configuratorFacade,
      [NotNull] IEvaluationTrackerFacade evaluationTrackerFacade,
      [NotNull] IProfilerLauncher profilerLauncher,
      [NotNull] ISettingsStore settingsStore,
      [NotNull] ICoverageSnapshotManager coverageSnapshotManager,
      [NotNull] IThreading threading)
    {
      myWorkspaceFactory = workspaceFactory ?? throw new ArgumentNullException(nameof(workspaceFactory));
      myConfigurationFactory = configurationFactory ?? throw new ArgumentNullException(nameof(configurationFactory));
      myConfiguratorFacade = configuratorFacade ?? throw new ArgumentNullException(nameof(configuratorFacade));
      myEvaluationTrackerFacade = evaluationTrackerFacade ?? throw new ArgumentNullException(nameof(evaluationTrackerFacade));
      myProfilerLauncher = profilerLauncher ?? throw new ArgumentNullException(nameof(profilerLauncher));
      mySettingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
      myCoverageSnapshotManager = coverageSnapshotManager ?? throw new ArgumentNullException(nameof(coverageSnapshotManager));
      myThreading = threading ?? throw new ArgumentNullException(nameof(threading));
    }

    /// <summary>
    /// In this class the answer is always AVAILABLE; because the method is virtual, a subclass can
    /// narrow it, and that narrowing also flows through the element overload.
    /// </summary>
    public virtual HostProviderAvailability GetAvailability()
    {
      return HostProviderAvailability.AVAILABLE;
    }

    /// <summary>
    /// Returns the first restriction that applies; a null element only gets the general check.
    /// </summary>
    public virtual HostProviderAvailability GetAvailability([CanBeNull] IUnitTestElement element)
    {
      var availability = GetAvailability();
      if (availability != HostProviderAvailability.AVAILABLE) return availability;
      if (element == null) return HostProviderAvailability.AVAILABLE;
      // When the element's own test provider does not support this host for that project and
      // framework, the result is LIMITED.
      if (!element.Id.Provider.IsSupported(this, element.Id.Project, element.Id.TargetFrameworkId))
        return HostProviderAvailability.LIMITED;

      // On Windows, any element the provider supports is fully available, whatever its target
      // framework.
      if (PlatformUtil.IsRunningUnderWindows) return HostProviderAvailability.AVAILABLE;

      // Off Windows, only .NET Framework or .NET Core 2 and later count as available. For example,
      // netcoreapp1.1 gives Major 1 and returns LIMITED, while netcoreapp3.1 gives Major 3 and
      // falls through to AVAILABLE.
      if (!element.Id.TargetFrameworkId.IsNetFramework &&
          !(element.Id.TargetFrameworkId.IsNetCoreApp && element.Id.TargetFrameworkId.Version.Major > 1))
      {
        return HostProviderAvailability.LIMITED;
      }

      return HostProviderAvailability.AVAILABLE;
    }

#pragma warning disable 612, 618
    /// <summary>
    /// Returns false, so this host reports that it does not suppress the build before the tests
    /// run.
    /// </summary>
    public bool SuppressBuild()
    {
      return false;
    }

    [NotNull]
    public virtual ITaskRunnerHostController CreateHostController([NotNull] IUnitTestLaunch launch)
    {
      // The components below are resolved from the launch's own solution on each call, so every
      // controller is tied to that solution rather than to the provider.
      var solution = launch.Solution;
      var workspaceController = solution.GetComponent<ISolutionCoverageWorkspaceController>();
      var solutionCoverageEvents = solution.GetComponent<ISolutionCoverageEvents>();
      var solutionCoverageThreading = solution.GetComponent<ISolutionCoverageThreading>();
      var sinkRegistry = solution.GetComponent<IUnitTestSessionNotificationSinksRegistry>();
      var sessionSnapshotGroupsInfoProvider = solution.GetComponent<IUnitTestSessionSnapshotGroupsInfoProvider>();
      var roadsLazy = solution.GetComponent<IPreloadedCoverageTaskRunnersPool>();
      // The settings are bound to the solution's data context, so solution-level settings apply on
      // top of wider layers.
      var settingsStore = mySettingsStore.BindToContextTransient(ContextRange.Smart(solution.ToDataContext()));
      var hostControllerDebugModeOptions = solution.GetComponent<ICoverageHostControllerDebugModeOptions>();

      var unitTestingFiltersProvider = solution.GetComponent<IUnitTestingFiltersProvider>();
      var controlKindProvider = solution.GetComponent<IControlKindProvider>();
      var patcher = solution.GetComponent<ISolutionProcessStartInfoPatcher>();
      var extensions = solution.GetComponents<ICoverageTaskRunnerHostControllerExtension>();

      // ID is passed first so the controller carries this host's identifier; its logger is always
      // named "CoverageHostController".
      return new CoverageTaskRunnerHostController(
        ID,
        Logger.GetLogger("CoverageHostController"),
        launch,
        unitTestingFiltersProvider,
        workspaceController,
        solutionCoverageEvents,
        solutionCoverageThreading,
        sinkRegistry,
        sessionSnapshotGroupsInfoProvider,
        myWorkspaceFactory,
        myEvaluationTrackerFacade,
        myConfigurationFactory,
        myConfiguratorFacade,
        myProfilerLauncher,
        roadsLazy,
        controlKindProvider,
        settingsStore,
        hostControllerDebugModeOptions,
        myCoverageSnapshotManager,
        patcher,
        extensions,
        myThreading);
    }
#pragma warning restore 612, 618

    /// <summary>
    /// "Cover" serves both as the host's identifier and, through ShortText, as its display label.
    /// </summary>
    public string ID => "Cover";

    public IHostProvider Provider => this;

    /// <summary>
    /// Negative priority, which places this host below any host with a priority of zero or more.
    /// </summary>
    public int Priority => -1;

    public IconId Icon => UnitTestingCoverageThemedIcons.Cover.Id;

    /// <summary>
    /// Format string with a single placeholder, for example "Cover {0}" with "MyTests" gives "Cover
    /// MyTests".
    /// </summary>
    public string Format => "Cover {0}";

    public string ShortText => "Cover";
  }
}
