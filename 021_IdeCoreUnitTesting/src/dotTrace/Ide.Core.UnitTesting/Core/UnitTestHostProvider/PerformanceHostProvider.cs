/*
 * Profiling host for the unit-test framework. The provider reports whether profiling can be
 * offered at all and for a given test, and for each launch builds a
 * PerformanceTaskRunnerHostController that performs the profiled run. Long-lived services come
 * through the constructor and are shared by every controller it creates, while solution services
 * are resolved from the launch's solution when the controller is made. The class is also its own
 * descriptor, supplying the "Profile" ID, icon and display texts that the menu actions look up.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Configuration;
using JetBrains.Application.Parts;
using JetBrains.Application.Processes;
using JetBrains.Application.Threading;
using JetBrains.Common.UnitTesting.HostController;
using JetBrains.DotTrace.Ide.Core.Common.Icons;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.dotTrace.Ide.Core.UnitTesting.Core.UnitTestRunner;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.UI.Icons;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.dotTrace.Ide.Core.UnitTesting.Core.UnitTestHostProvider;

[UnitTestHostProvider]
public class PerformanceHostProvider : IHostProvider, IHostProviderDescriptor
{
  private readonly ILogger myLogger;
  private readonly IUnitTestSessionLauncher mySessionLauncher;
  private readonly IDotTraceEvaluationTrackerFacade myEvaluationTrackerFacade;
  private readonly IProfileConfigurationManager myProfileConfigurationManager;
  private readonly IShellLocks myShellLocks;
  private readonly ICanStartProfiling myCanStartProfiling;

  public const string PerformanceProviderId = "Profile";

  public PerformanceHostProvider(
    Lifetime lifetime,
    ILogger logger,
    IProfileConfigurationManager profileConfigurationManager,
    IShellLocks shellLocks,
    IUnitTestSessionLauncher sessionLauncher,
    [NotNull] IDotTraceEvaluationTrackerFacade evaluationTrackerFacade,
    ICanStartProfiling canStartProfiling)
  {
    myLogger = logger;
    mySessionLauncher = sessionLauncher;
    myProfileConfigurationManager = profileConfigurationManager;
    myShellLocks = shellLocks;
    // Only this dependency is checked for null; the others are stored as given.
    myEvaluationTrackerFacade = evaluationTrackerFacade ?? throw new ArgumentNullException(nameof(evaluationTrackerFacade));
    myCanStartProfiling = canStartProfiling;
  }

  public HostProviderAvailability GetAvailability()
  {
    // Global gate: when the profiler cannot start, nothing is offered, whatever the test.
    if (!myCanStartProfiling.CanStart())
      return HostProviderAvailability.NotAvailable;
    return HostProviderAvailability.Available;
  }
  
  /// <summary>
  /// Per-test check layered on the global one. A null element means no specific test and counts as
  /// available. Otherwise the test's provider must support this host for its project and target
  /// framework, and off Windows only .NET Framework, or .NET Core with a major version above 1,
  /// qualifies. Example: on Linux a netcoreapp1.1 test has Major 1, sets neither flag and is
  /// NotAvailable, while netcoreapp2.0 is Available.
  /// </summary>
  public HostProviderAvailability GetAvailability(IUnitTestElement element)
  {
    var availability = GetAvailability();
    if (availability != HostProviderAvailability.Available)
      return availability;
    if (element == null)
      return HostProviderAvailability.Available;
    if (!element.Id.Provider.IsSupported(this, element.Id.Project, element.Id.TargetFrameworkId))
      return HostProviderAvailability.NotAvailable;
    if (PlatformUtil.IsRunningUnderWindows)
      return HostProviderAvailability.Available;
    var notNetFrameworkApp = element.Id.TargetFrameworkId.IsNetFramework;
    var netCoreApp = element.Id.TargetFrameworkId.IsNetCoreApp && element.Id.TargetFrameworkId.Version.Major > 1;
    if (!notNetFrameworkApp && !netCoreApp)
    {
      return HostProviderAvailability.NotAvailable;
    }

    return HostProviderAvailability.Available;
  }

  public bool SuppressBuild() => false;

  /// <summary>
  /// Called per launch. Threading, the control kind provider and the process start info patcher are
  /// taken from the launch's solution, and ID is passed on as the controller's HostId.
  /// </summary>
  public ITaskRunnerHostController CreateHostController(IUnitTestLaunch launch)
  {
    var solution = launch.Solution;
    var threading = solution.GetComponent<IThreading>();
    var controlKindProvider = solution.GetComponent<IControlKindProvider>();
    var processStartInfoPatcher = solution.GetComponent<ISolutionProcessStartInfoPatcher>();
    return new PerformanceTaskRunnerHostController(myLogger, launch, myShellLocks, threading, ID, mySessionLauncher,
      myProfileConfigurationManager, controlKindProvider, myEvaluationTrackerFacade, processStartInfoPatcher);
  }
  
  public string ID => PerformanceProviderId;

  public IHostProvider Provider => this;
  /// <summary>
  /// Descriptor members: Priority is -1, and ShortText reuses the provider ID.
  /// </summary>
  public int Priority => -1;

  public IconId Icon => DotTraceThemedIcons.UtrProfile.Id;
  public string Format => "Profile {0}";
  public string ShortText => PerformanceProviderId;
}
