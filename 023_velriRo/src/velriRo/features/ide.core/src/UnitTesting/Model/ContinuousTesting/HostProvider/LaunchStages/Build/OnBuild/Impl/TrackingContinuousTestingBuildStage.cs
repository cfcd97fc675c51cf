/*
 * A continuous-testing build stage that does not start a build of its own. It attaches to the
 * request the solution builder is already running. After that build, it pushes the built projects'
 * outputs into dependent test projects through the shared OutputUpdater.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Features.SolutionBuilders;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.ReSharper.UnitTestFramework.Launch.Stages;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.Build.OnBuild
{
  internal class TrackingContinuousTestingBuildStage : ContinuousTestingBuildStageBase
  {
    private readonly ISolutionBuilder mySolutionBuilder;
    private readonly OutputUpdater myOutputUpdater;

    public TrackingContinuousTestingBuildStage(
      [NotNull] IUnitTestLaunch launch, [NotNull] ISolutionBuilder solutionBuilder,
      [NotNull] OutputUpdater outputUpdater, [NotNull] IShellLocks shellLocks, [NotNull] ISolution solution,
      [NotNull] BuildRequestInfoGetter buildRequestInfoGetter)
      : base(launch, shellLocks, solution, buildRequestInfoGetter)
    {
      mySolutionBuilder = solutionBuilder;
      myOutputUpdater = outputUpdater;
    }

    protected override Task<SolutionBuilderRequest> ObtainSolutionBuilderRequest(CancellationToken token)
    {
      // Reuses the in-flight request. If no build is running, the stage fails with an exception
      // instead of triggering one.
      var builderRequest = mySolutionBuilder.RunningRequest.Value;

      if (builderRequest == null)
        throw new System.ApplicationException("Build has never been run yet");

      return Task.FromResult(builderRequest);
    }

    protected override Task AfterBuild()
    {
      // A null value means the launch holds no built-project set, so nothing is copied and the
      // stage completes at once.
      ISet<IProject> builtProjects = Launch.GetData(BuildStage.BuiltProjects);
      if (builtProjects == null)
        return Task.CompletedTask;

      return myOutputUpdater.UpdateTestProjectOutputs(builtProjects);
    }
  }
}
