/*
 * Drives continuous testing: every trigger signal is moved onto the guarded shell thread, where it
 * either starts a new build-and-run pass or, if launches are still in progress, aborts them and
 * remembers the trigger. Launches of sessions with continuous testing enabled are kept in one
 * shared collection. When that collection becomes empty, the remembered trigger is replayed. A
 * pass groups the enabled sessions by mode and wires one build starter, output updater and
 * outdated-test detector into two host providers. It then hands each session to the launch manager
 * with either its plain criterion or one narrowed to dirty tests.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.velriRo.Ide.Core.EvaluationTracker.Model.Interface;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.Build.OnBuild;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.Build.OnSave;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.OutdatedTestsDetection;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.HostProvider;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Features.SolutionBuilders;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.ContinuousTesting;
using JetBrains.ReSharper.UnitTestFramework.Criteria;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.ReSharper.UnitTestFramework.Session;
using JetBrains.Util;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.Controller
{
  [SolutionComponent]
  public class ContinuousTestingController : IContinuousTestingController
  {
    private readonly Lifetime myLifetime;
    private readonly ILogger myLogger;

    private readonly ISolution mySolution;
    private readonly IUnitTestSessionRepository   myUnitTestSessionRepository;
    private readonly ISolutionBuilder             mySolutionBuilder;
    private readonly IContinuousTestingOwnBuildsRegistry myOwnBuildsRegistry;
    private readonly IContinuousTestingBuildHelper[]      myBuildHelpers;
    private readonly IUnitTestLaunchManager       myUnitTestLaunchManager;

    private readonly IUnitTestResultManager            myUnitTestResultManager;
    private readonly IHostProvider                myRunHostProvider;
    private readonly IHostProvider                myCoverHostProvider;
    private readonly IUnitTestingFiltersProvider  myUnitTestingFiltersProvider;

    private readonly ISolutionCoverageWorkspaceController myWorkspaceController;
    private readonly ISolutionCoverageMissingCoverageInfoTracker myMissingCoverageInfoTracker;
    private readonly ISolutionCoverageThreading   mySolutionCoverageThreading;
    private readonly SolutionDocumentChangesService myDocumentChangesService;

    private readonly IEvaluationTrackerFacade     myEvaluationTrackerFacade;
    private readonly ISettingsStore               mySettingsStore;

    private readonly IShellLocks                  myShellLocks;
    /// <summary>
    /// Launches of enabled sessions whose lifetimes have not yet ended. Adds and removals both run
    /// on the guarded thread, and the collection becoming empty is what drives OnIdle.
    /// </summary>
    private readonly ICollectionEvents<IUnitTestLaunch> myCurrentLaunches;

    /// <summary>
    /// The most recent trigger that arrived while launches were running. Only the latest is kept,
    /// so a burst of triggers during one run leads to a single replay with the last trigger's
    /// BuildNeeded flag.
    /// </summary>
    private ContinuousTestingTriggerEventArgs myLastUnhandledTriggerEventArgs;

    public ContinuousTestingController(
      Lifetime lifetime,
      ILogger logger,
      ISolution solution, 
      IUnitTestSessionRepository unitTestSessionRepository,
      [NotNull] IEnumerable<IContinuousTestingTrigger> triggers,
      ISolutionBuilder solutionBuilder,
      IContinuousTestingOwnBuildsRegistry ownBuildsRegistry,
      IEnumerable<IContinuousTestingBuildHelper> buildHelpers,
      IUnitTestLaunchManager unitTestLaunchManager,
      IUnitTestResultManager unitTestResultManager,
      IUnitTestingFiltersProvider unitTestingFiltersProvider,
      ISolutionCoverageWorkspaceController workspaceController,
      ISolutionCoverageMissingCoverageInfoTracker missingCoverageInfoTracker,
      SolutionDocumentChangesService documentChangesService,
      ISolutionCoverageThreading solutionCoverageThreading,
      IEvaluationTrackerFacade evaluationTrackerFacade,
      ISettingsStore settingsStore, 
      IShellLocks shellLocks)
    {
      myLifetime = lifetime;
      myLogger = logger;
      mySolution = solution;
      myUnitTestSessionRepository = unitTestSessionRepository;
      mySolutionBuilder = solutionBuilder;
      myOwnBuildsRegistry = ownBuildsRegistry;
      myBuildHelpers = buildHelpers.ToArray();
      myUnitTestLaunchManager = unitTestLaunchManager;
      myUnitTestResultManager = unitTestResultManager;
      myUnitTestingFiltersProvider = unitTestingFiltersProvider;
      myWorkspaceController = workspaceController;
      myMissingCoverageInfoTracker = missingCoverageInfoTracker;
      myDocumentChangesService = documentChangesService;
      mySolutionCoverageThreading = solutionCoverageThreading;
      myEvaluationTrackerFacade = evaluationTrackerFacade;
      mySettingsStore = settingsStore;
      myShellLocks = shellLocks;

      // Host providers are looked up by name once. The run provider serves both run modes and the
      // cover provider serves the cover mode.
      myRunHostProvider = UnitTestHost.Instance.GetProvider("Process");
      myCoverHostProvider = UnitTestHost.Instance.GetProvider("Cover");

      myCurrentLaunches = new CollectionEvents<IUnitTestLaunch>(lifetime, "ContinuousTestingController.CurrentLaunches");
      // Whenever the launch collection turns empty, OnIdle can replay a trigger that
      // OnContinuousTestingTriggerFired deferred.
      myCurrentLaunches.CreateIsEmpty(lifetime).WhenTrue(lifetime, lt => OnIdle());

      unitTestSessionRepository.SessionCreated.Advise(lifetime, session =>
      {
        var sessionContinuousTestingEnabled = new Property<bool>(session.Lifetime, "ContinuousTestingController.SessionContinuousTestingEnabled");
        // A session counts as enabled only when its switch is on and its mode is not Off. The
        // derived property follows both sources for the session's lifetime.
        PropertyBinding.Create2(session.Lifetime, session.ContinuousTestingIsOn, session.ContinuousTestingMode, sessionContinuousTestingEnabled,
          (isOn, mode) => isOn && mode != ContinuousTestingMode.Off);

        sessionContinuousTestingEnabled.WhenTrue(session.Lifetime, valueLifetime =>
        {
          // Each launch is tracked within valueLifetime, so launchLifetime ends when the launch
          // value changes or when the session stops being enabled, and that ending schedules the
          // launch's removal.
          session.Launch.ForEachValue_NotNull(valueLifetime, (launchLifetime, launch) =>
          {
            myShellLocks.ReentrancyGuard.AssertGuarded();

            myCurrentLaunches.Add(launch);
            launchLifetime.OnTermination(() =>
            {
              // Once the component's own lifetime has ended, the collection is no longer updated.
              if (!lifetime.IsAlive)
                return;

              // Removal is queued rather than done inline, so it runs on the guarded thread like
              // Add, and the empty-state change that calls OnIdle happens there too.
              myShellLocks.Queue(lifetime, "ContinuousTestingController.RemoveLaunch", () =>
                myCurrentLaunches.Remove(launch));
            });
          });
        });
      });

      foreach (var trigger in triggers)
      {
        trigger.Fired.LogFirings(lifetime, logger);
        // ExecuteOrQueue moves handling onto the guarded thread, which
        // OnContinuousTestingTriggerFired asserts.
        trigger.Fired.Advise(lifetime, args => myShellLocks.ExecuteOrQueue(lifetime, "ContinuousTestingController.TriggerFired", () => OnContinuousTestingTriggerFired(args)));
      }
    }

    /// <summary>
    /// Override hook; the default null is passed unchanged to BuildStarter as the advanced build
    /// settings.
    /// </summary>
    protected virtual SolutionBuilderRequestAdvancedSettings GetAdvancedBuildRequestSettings() => null;

    private void OnContinuousTestingTriggerFired(ContinuousTestingTriggerEventArgs args)
    {
      myShellLocks.ReentrancyGuard.AssertGuarded();

      // Example: with no launches tracked, a trigger with BuildNeeded true starts a pass with a
      // build at once. With one launch running, that launch is aborted and the args are stored,
      // and the pass starts from OnIdle after the aborted launch has been removed from the
      // collection.
      if (myCurrentLaunches.IsEmpty())
      {
        myLastUnhandledTriggerEventArgs = null;
        StartAnalysis(args.BuildNeeded);
      }
      else
      {
        StopAnalysis();
        myLastUnhandledTriggerEventArgs = args;
      }
    }

    private void OnIdle()
    {
      myShellLocks.ReentrancyGuard.AssertGuarded();

      if (myLastUnhandledTriggerEventArgs == null)
        return;

      StartAnalysis(myLastUnhandledTriggerEventArgs.BuildNeeded);
      myLastUnhandledTriggerEventArgs = null;
    }

    private void StartAnalysis(bool buildNeeded)
    {
      myShellLocks.ReentrancyGuard.AssertGuarded();

      // Sessions are picked by ContinuousTestingIsOn alone, so the full list handed to
      // BuildStarter and OutputUpdater can include sessions whose mode is none of the three
      // launched below.
      var sessions = myUnitTestSessionRepository.Query().Where(s => s.ContinuousTestingIsOn.Value).ToArray();
      var runAllModeSessions = sessions.Where(s => s.ContinuousTestingMode.Value == VelriRoContinuousTestingModes.RunAll).ToArray();
      var runNewAndOutdatedModeSessions = sessions.Where(s => s.ContinuousTestingMode.Value == VelriRoContinuousTestingModes.RunNewAndOutdated).ToArray();
      var coverNewAndOutdatedSessions = sessions.Where(s => s.ContinuousTestingMode.Value == VelriRoContinuousTestingModes.CoverNewAndOutdated).ToArray();
      // When no enabled session is in a handled mode, nothing is built or launched and no usage
      // signal is fired.
      if (runAllModeSessions.IsEmpty() && runNewAndOutdatedModeSessions.IsEmpty() && coverNewAndOutdatedSessions.IsEmpty())
        return;

      myEvaluationTrackerFacade.FireEntityUsedSignal();

      var buildStarter = new BuildStarter(myLifetime, mySolution,
        sessions, myUnitTestingFiltersProvider, mySolutionBuilder, GetAdvancedBuildRequestSettings(), myOwnBuildsRegistry, myBuildHelpers, myMissingCoverageInfoTracker, mySettingsStore, myShellLocks,
        myLogger);
      var outputUpdater = new OutputUpdater(myLifetime, sessions, myDocumentChangesService, myShellLocks, myLogger);
      var outdatedTestsDetector = new OutdatedTestsDetector(myWorkspaceController, mySolutionCoverageThreading, myShellLocks);
      // Only the cover provider gets the outdated-tests detector; the run provider receives null
      // for it. Both share the same build starter and output updater and carry this pass's
      // buildNeeded flag.
      var runHostProvider = new ContinuousTestingHostProvider(myRunHostProvider, mySettingsStore, buildStarter, outputUpdater, null, buildNeeded);
      var coverHostProvider = new ContinuousTestingHostProvider(myCoverHostProvider, mySettingsStore, buildStarter, outputUpdater, outdatedTestsDetector, buildNeeded);

      // RunAll sessions use their criterion unchanged, while the two NewAndOutdated modes narrow
      // it to dirty tests.
      foreach (var session in runAllModeSessions)
        BuildAndRunSession(session, runHostProvider, isDirty: false);

      foreach (var session in runNewAndOutdatedModeSessions)
        BuildAndRunSession(session, runHostProvider, isDirty: true);

      foreach (var session in coverNewAndOutdatedSessions)
        BuildAndRunSession(session, coverHostProvider, isDirty: true);
    }

    private void StopAnalysis()
    {
      myShellLocks.ReentrancyGuard.AssertGuarded();

      // A launch counts as running while its status has neither the Completed nor the Aborted
      // flag. Finished launches that are still waiting for their queued removal are skipped.
      var runningLaunches = myCurrentLaunches.Where(launch => !launch.Status.Value.HasFlag(UnitTestLaunchStatus.Completed) && !launch.Status.Value.HasFlag(UnitTestLaunchStatus.Aborted));
      foreach (var launch in runningLaunches)
        launch.Abort();
    }

    private void BuildAndRunSession([NotNull] IUnitTestSession session, [NotNull] IHostProvider hostProvider, bool isDirty)
    {
      // For a dirty run the session criterion is combined with DirtyTestCriterion through And, so
      // an element must satisfy both.
      var criterion = isDirty ? session.Criterion.Value.And(new DirtyTestCriterion(session, myUnitTestResultManager, myDocumentChangesService)) : session.Criterion.Value;
      myUnitTestLaunchManager.BuildAndRunSession(session, new UnitTestElements(criterion), hostProvider, BuildPolicy.BuildChanged);
    }

    /// <summary>
    /// Selects tests that the result manager reports as dirty for the session, excluding tests
    /// whose project currently has changing documents.
    /// </summary>
    private class DirtyTestCriterion : IUnitTestElementCriterion
    {
      private readonly IUnitTestSession mySession;
      private readonly IUnitTestResultManager myUnitTestResultManager;
      private readonly SolutionDocumentChangesService myDocumentChangesService;

      public DirtyTestCriterion(IUnitTestSession session, IUnitTestResultManager unitTestResultManager, SolutionDocumentChangesService documentChangesService)
      {
        mySession = session;
        myUnitTestResultManager = unitTestResultManager;
        myDocumentChangesService = documentChangesService;
      }

      public IEnumerable<JetBrains.Application.UI.BindableLinq.Dependencies.IDependencyDefinition> Dependencies
      {
        get { return JetBrains.Util.EmptyList<JetBrains.Application.UI.BindableLinq.Dependencies.IDependencyDefinition>.Instance; }
      }

      public bool Matches(IUnitTestElement element)
      {
        // The project check runs first, so tests in a project that is being edited are skipped
        // without consulting their results.
        return !myDocumentChangesService.HasChanging(element.Id.Project) 
          && UnitTestResultHelper.IsDirtyTest(element, mySession, myUnitTestResultManager);
      }
    }
  }
}
