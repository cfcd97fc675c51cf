using JetBrains.ProjectModel.Features.SolutionBuilders;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting
{
  /// <summary>What starts continuous testing: a build, or saving a file.</summary>
  public enum ContinuousTestingTriggerMode { OnBuild, Save, WithBuild = OnBuild }

  /// <summary>What continuous testing builds before it runs tests.</summary>
  public enum ContinuousTestingBuildMode
  {
    TestProjects, TestProjectsAndProjectsWithCoverage, WholeSolution,
    OnlyContinuousTestingSessionProjects = TestProjects, IncludeCoverageRelatedProjects = TestProjectsAndProjectsWithCoverage
  }

  /// <summary>The builds continuous testing started itself, which are no trigger for it.</summary>
  public interface IContinuousTestingOwnBuildsRegistry
  {
    void RegisterBuild(SolutionBuilderRequest solutionBuilderRequest);
    bool IsOwnBuild(SolutionBuilderRequest solutionBuilderRequest);
  }

  /// <summary>Holds the triggers off while suspended (as many resumes as suspends).</summary>
  public interface IContinuousTestingTriggerSuspender
  {
    void Suspend();
    void Resume();
    bool IsSuspended();
  }
}

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.HostProvider
{
  public interface ICoverageHostControllerDebugModeOptions
  {
    /// <summary>Whether the data of a coverage run is kept after it, to look into.</summary>
    bool KeepIntermediateData { get; }
  }
}

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting
{
  using JetBrains.DataFlow;

  /// <summary>Starts continuous testing: a build, a save.</summary>
  public interface IContinuousTestingTrigger
  {
    ISignal<ContinuousTestingTriggerEventArgs> Fired { get; }
  }

  /// <summary>Runs or covers the tests of the sessions with continuous testing on when a trigger fires.</summary>
  public interface IContinuousTestingController { }

  /// <summary>Told of each build that continuous testing starts, before it starts.</summary>
  public interface IContinuousTestingBuildHelper
  {
    void OnBeforeBuildStarted(SolutionBuilderRequest buildRequest);
  }
}

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider
{
  using System.Collections.Generic;
  using System.Linq;
  using System.Threading;
  using System.Threading.Tasks;
  using JetBrains.Application.Settings;
  using JetBrains.Application.Threading;
  using JetBrains.ProjectModel;
  using JetBrains.ReSharper.UnitTestFramework;
  using JetBrains.ReSharper.UnitTestFramework.Launch;
  using JetBrains.ReSharper.UnitTestFramework.Session;
  using JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.Build;
  using JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.Build.OnBuild;
  using JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.Build.OnSave;
  using JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.OutdatedTestsDetection;

  /// <summary>Marks the launches that continuous testing started (in their component container).</summary>
  public sealed class ContinuousTestingMarkerComponent { }

  /// <summary>A host provider as continuous testing uses it: the launch builds with its own stage (starting the build,
  /// or following the build that triggered it), then the provider's host controller runs the tests.</summary>
  internal class ContinuousTestingHostProvider : IHostProvider
  {
    private readonly IHostProvider myHostProvider;
    private readonly IBuildStarter myBuildStarter;
    private readonly IOutputUpdater myOutputUpdater;
    private readonly OutdatedTestsDetector myOutdatedTestsDetector;
    private readonly bool myBuildNeeded;

    public ContinuousTestingHostProvider(IHostProvider hostProvider, ISettingsStore settingsStore, IBuildStarter buildStarter,
      IOutputUpdater outputUpdater, OutdatedTestsDetector outdatedTestsDetector, bool buildNeeded)
    {
      myHostProvider = hostProvider;
      myBuildStarter = buildStarter;
      myOutputUpdater = outputUpdater;
      myOutdatedTestsDetector = outdatedTestsDetector;
      myBuildNeeded = buildNeeded;
    }

    public string ID => myHostProvider.ID;
    public HostProviderAvailability GetAvailability() => myHostProvider.GetAvailability();
    public HostProviderAvailability GetAvailability(IUnitTestElement element) => myHostProvider.GetAvailability(element);
    public bool SuppressBuild() => true;

    public ITaskRunnerHostController CreateHostController(IUnitTestLaunch launch)
    {
      launch.ComponentContainer.Register(new ContinuousTestingMarkerComponent());
      var solution = launch.Solution;
      var solutionBuilder = solution.GetComponent<ProjectModel.Features.SolutionBuilders.ISolutionBuilder>();
      var shellLocks = solution.GetComponent<IShellLocks>();
      var requestInfoGetter = solution.GetComponent<BuildRequestInfoGetter>();
      ContinuousTestingBuildStageBase buildStage = myBuildNeeded
        ? new BuildingContinuousTestingBuildStage(launch, myBuildStarter, solutionBuilder, shellLocks, solution, requestInfoGetter)
        : new TrackingContinuousTestingBuildStage(launch, solutionBuilder, (OutputUpdater) myOutputUpdater, shellLocks, solution, requestInfoGetter);
      return new HostController(myHostProvider.CreateHostController(launch), buildStage, myOutdatedTestsDetector);
    }

    /// <summary>Builds once for the launch, then has the provider's host controller prepare and run each run.</summary>
    private sealed class HostController : ITaskRunnerHostController
    {
      private readonly ITaskRunnerHostController myController;
      private readonly System.Lazy<Task> myBuilt;

      public HostController(ITaskRunnerHostController controller, ContinuousTestingBuildStageBase buildStage, OutdatedTestsDetector outdatedTestsDetector)
      {
        myController = controller;
        myBuilt = new System.Lazy<Task>(async () =>
        {
          await buildStage.Run(CancellationToken.None, CancellationToken.None);
          if (outdatedTestsDetector != null) await outdatedTestsDetector.WhenCoverageDataUpdated();
        });
      }

      public string HostId => myController.HostId;

      public async Task PrepareForRun(IUnitTestRun run)
      {
        await myBuilt.Value;
        await myController.PrepareForRun(run);
      }

      public Task RunAsync(IUnitTestRun run) => myController.RunAsync(run);

      public ReSharper.TaskRunnerFramework.ClientControllerInfo GetClientControllerInfo(IUnitTestRun run) => myController.GetClientControllerInfo(run);
    }
  }

  public static class UnitTestSessionsEx
  {
    /// <summary>The projects of the tests the sessions select.</summary>
    public static HashSet<IProject> GetTestProjects(this IUnitTestSession[] sessions, IShellLocks shellLocks)
    {
      using (shellLocks.UsingReadLock())
        return new HashSet<IProject>(sessions.SelectMany(session => session.Elements.Where(session.Criterion.Value.Matches)).Select(element => element.Id.Project));
    }
  }
}

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.Build
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using JetBrains.ProjectModel;

  public static class SolutionBuilderRequestEx
  {
    /// <summary>The projects of the request that were built, those the predicate takes of them.</summary>
    public static ICollection<IProject> BuiltProjects(this SolutionBuilderRequest request, ISolution solution, Func<SessionProjectBuildRequest, bool> predicate) =>
      request.Projects.Where(project => project.State.Value == BuildRunState.FINISHED && predicate(project)).Select(project => project.Project).ToList();
  }
}

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.Build.OnSave
{
  using System.Threading.Tasks;

  /// <summary>Starts the build that a launch of continuous testing waits for: one for all the launches of a trigger.</summary>
  public interface IBuildStarter
  {
    Task<SolutionBuilderRequest> GetOrCreateStartBuildTask();
  }
}

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.Build.OnBuild
{
  using System.Collections.Generic;
  using System.Threading.Tasks;
  using JetBrains.ProjectModel;

  /// <summary>Brings the outputs of the projects a build built into the outputs of the test projects that use them.</summary>
  public interface IOutputUpdater
  {
    Task UpdateTestProjectOutputs(ISet<IProject> builtProjects);
  }
}

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.OutdatedTestsDetection
{
  using System.Threading.Tasks;
  using JetBrains.Application.Threading;
  using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
  using JetBrains.velriRo.Workspace;
  using JetBrains.velriRo.Workspace.Contract.UnitTesting;

  /// <summary>Before tests are covered again, lets the solution's snapshot take in what was built and covered before, so that
  /// the coverage data it tells outdated is current.</summary>
  internal class OutdatedTestsDetector
  {
    private readonly ISolutionCoverageWorkspaceController myWorkspaceController;

    public OutdatedTestsDetector(ISolutionCoverageWorkspaceController workspaceController, ISolutionCoverageThreading solutionCoverageThreading,
      IShellLocks shellLocks)
    {
      myWorkspaceController = workspaceController;
    }

    public Task WhenCoverageDataUpdated()
    {
      var idle = Task.CompletedTask;
      myWorkspaceController.TryExecuteWithWorkspace(workspace =>
      {
        if (workspace.SnapshotContainer.Value != null) idle = workspace.GetComponent<ICumulativeSnapshotUpdater>().WhenIdle();
      });
      return idle;
    }
  }
}
