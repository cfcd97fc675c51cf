/*
 * Starts the continuous testing build once and hands the same request task to every caller of
 * GetOrCreateStartBuildTask. The build mode setting chooses the projects: null for the whole
 * solution, the test projects, or the test projects plus those whose output assembly matches the
 * coverage filters. If the solution builder is already running a request, the new build waits
 * until that one ends and then starts on the main thread. Starting a build registers it as an own
 * build and notifies every build helper before it is executed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.velriRo.DataAccess.Filtering.Dal.Interface;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.SolutionContextProviders;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.HostProvider;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting.Settings;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.velriRo.Shared.Tasks;
using JetBrains.velriRo.Workspace.Contract.Filtering;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Features.SolutionBuilders;
using JetBrains.ReSharper.UnitTestFramework.Session;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.Build.OnSave
{
  /// <summary>
  /// Build is started by Solution Builder and the same request is used by all the build helpers.
  /// Build is started once only, further requests are ignored.
  /// </summary>
  internal class BuildStarter : IBuildStarter
  {
    /// <summary>
    /// Bounds both the project lookup task and the continuation that waits for a running build.
    /// </summary>
    private readonly Lifetime myLifetime;
    private readonly ISolution mySolution;
    private readonly IUnitTestSession[] myUnitTestSessions;
    private readonly IUnitTestingFiltersProvider myUnitTestingFiltersProvider;
    private readonly ISolutionBuilder mySolutionBuilder;
    private readonly SolutionBuilderRequestAdvancedSettings myAdvancedBuildRequestSettings;
    private readonly IContinuousTestingOwnBuildsRegistry myOwnBuildsRegistry;
    private readonly IContinuousTestingBuildHelper[] myBuildHelpers;
    private readonly ISolutionCoverageMissingCoverageInfoTracker myMissingCoverageInfoTracker;
    private readonly ISettingsStore mySettingsStore;
    private readonly IShellLocks myShellLocks;
    private readonly ILogger myLogger;

    /// <summary>
    /// Guards myStartBuildTask; once it is set, the task is kept and returned from then on, so the
    /// build is started at most once.
    /// </summary>
    private readonly object mySyncObject = new object();
    private Task<SolutionBuilderRequest> myStartBuildTask;

    public BuildStarter(
      Lifetime lifetime,
      ISolution solution,
      IUnitTestSession[] unitTestSessions,
      IUnitTestingFiltersProvider unitTestingFiltersProvider,
      ISolutionBuilder solutionBuilder,
      SolutionBuilderRequestAdvancedSettings advancedBuildRequestSettings,
      IContinuousTestingOwnBuildsRegistry ownBuildsRegistry,
      IContinuousTestingBuildHelper[] buildHelpers,
      ISolutionCoverageMissingCoverageInfoTracker missingCoverageInfoTracker,
      ISettingsStore settingsStore,
      IShellLocks shellLocks,
      ILogger logger)
    {
      myLifetime = lifetime;
      mySolution = solution;
      myUnitTestSessions = unitTestSessions;
      myUnitTestingFiltersProvider = unitTestingFiltersProvider;
      mySolutionBuilder = solutionBuilder;
      myAdvancedBuildRequestSettings = advancedBuildRequestSettings;
      myOwnBuildsRegistry = ownBuildsRegistry;
      myBuildHelpers = buildHelpers;
      myMissingCoverageInfoTracker = missingCoverageInfoTracker;
      mySettingsStore = settingsStore;
      myShellLocks = shellLocks;
      myLogger = logger;
    }

    public Task<SolutionBuilderRequest> GetOrCreateStartBuildTask()
    {
      lock (mySyncObject)
      {
        return myStartBuildTask ?? (myStartBuildTask = GetOrCreateStartBuildTaskInternal());
      }
    }

    private Task<SolutionBuilderRequest> GetOrCreateStartBuildTaskInternal()
    {
      // The continuation runs on the guarded main thread scheduler and returns a task, so Unwrap
      // turns the nested Task<Task<SolutionBuilderRequest>> into the request task itself.
      return GetProjectsToBuildAsync().ContinueWithExceptionPropagation(projectsToBuild =>
      {
        var currentRunningRequest = mySolutionBuilder.TryGetCurrentRunningRequest();
        // With no running request the build starts at once, and the returned task is already
        // complete.
        if (currentRunningRequest == null)
          return Task.FromResult(StartBuild(projectsToBuild));

        var taskCompletionSource = new TaskCompletionSource<SolutionBuilderRequest>();

        // Otherwise the build waits for the running request, then starts under the main guard, and
        // its result or fault flows into the completion source.
        currentRunningRequest.ContinueWith(myLifetime, request =>
          myShellLocks.Tasks
            .StartNew(myLifetime, Scheduling.MainGuard, () => StartBuild(projectsToBuild))
            .FlowInto(taskCompletionSource, myShellLocks.Tasks.Scheduler)
        );

        return taskCompletionSource.Task;
      }, myLifetime, myShellLocks.Tasks.GuardedMainThreadScheduler).Unwrap();
    }

    private Task<IProject[]> GetProjectsToBuildAsync()
    {
      var buildMode = mySettingsStore.BindToContextTransient(ContextRange.ApplicationWide)
                                     .GetValue((ContinuousTestingSettings s) => s.BuildMode);

      // A null project array goes on to StartBuild and CreateBuildRequest as the whole solution,
      // as the log message in the default branch also states.
      if (buildMode == ContinuousTestingBuildMode.WholeSolution)
        return Task.FromResult<IProject[]>(null);

      // Project lookup runs free threaded, off the main thread.
      return myShellLocks.Tasks.StartNew(myLifetime, Scheduling.FreeThreaded, () =>
      {
        switch (buildMode)
        {
          case ContinuousTestingBuildMode.TestProjects:
            return myUnitTestSessions.GetTestProjects(myShellLocks).ToArray();
          case ContinuousTestingBuildMode.TestProjectsAndProjectsWithCoverage:
            var projectsToBuild = myUnitTestSessions.GetTestProjects(myShellLocks);
            // Coverage projects are added only when coverage info already exists or some session
            // uses the cover-new-and-outdated mode; otherwise only the test projects are built.
            if (myMissingCoverageInfoTracker.CoverageInfoExists.Value ||
                myUnitTestSessions.Any(uts => uts.ContinuousTestingMode.Value == VelriRoContinuousTestingModes.CoverNewAndOutdated))
            {
              projectsToBuild.AddRange(GetProjectsWithEnabledCoverageAnalysis());
            }
            return projectsToBuild.ToArray();
          default:
            myLogger.Error("Unknown continuous testing build mode: {0}. Whole solution will be built", buildMode);
            return null;
        }
      });
    }

    private IEnumerable<IProject> GetProjectsWithEnabledCoverageAnalysis()
    {
      var result = new List<IProject>();

      // The coverage filters are turned into wildcard patterns once and then matched against each
      // project's output assembly name.
      var filters = myUnitTestingFiltersProvider.GetCoverageFilters().ToProfilerFilters().ToWildcards();
      using (myShellLocks.UsingReadLock())
      {
        foreach (var project in mySolution.GetAllProjects())
        {
          if (!project.IsValid() || !project.IsProjectFromUserView())
            continue;

          var targetFrameworkIds = project.TargetFrameworkIds;

          foreach (var targetFrameworkId in targetFrameworkIds)
          {
            var outputAssemblyName = project.GetOutputAssemblyName(targetFrameworkId);
            if (PatternMetadataFiltersMatcher.Match(AssemblyNameInfo.Create(outputAssemblyName), filters, out _))
            {
              result.Add(project);
              // One matching target framework is enough; the break keeps a project from being
              // added once per framework.
              break;
            }
          }
        }
      }
      return result;
    }

    private SolutionBuilderRequest StartBuild([CanBeNull] IProject[] projectsToBuild)
    {
      // The whole sequence runs under the read lock, so creation, registration, helper callbacks
      // and execution happen in one block.
      using (myShellLocks.UsingReadLock())
      {
        var buildRequest = mySolutionBuilder.CreateBuildRequest(
          BuildSessionTarget.Build, projectsToBuild, SolutionBuilderRequestSilentMode.Silent, myAdvancedBuildRequestSettings);

        // Registration and the helper callbacks come before ExecuteBuildRequest, so the registry
        // and every helper know about the request before it runs.
        myOwnBuildsRegistry.RegisterBuild(buildRequest);

        foreach (var buildHelper in myBuildHelpers)
        {
          buildHelper.OnBeforeBuildStarted(buildRequest);
        }

        mySolutionBuilder.ExecuteBuildRequest(buildRequest);
        return buildRequest;
      }
    }
  }
}
