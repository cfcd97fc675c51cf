/*
 * Build stage that takes its request from the shared build starter instead of creating one, and
 * lets cancellation of the launch abort that build.
 */
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Features.SolutionBuilders;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.Util;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.Build.OnSave
{
  internal class BuildingContinuousTestingBuildStage : ContinuousTestingBuildStageBase
  {
    [NotNull] private readonly IBuildStarter myBuildStarter;
    [NotNull] private readonly ISolutionBuilder mySolutionBuilder;
    [NotNull] private readonly IShellLocks myShellLocks;

    public BuildingContinuousTestingBuildStage(
      [NotNull] IUnitTestLaunch launch,
      [NotNull] IBuildStarter buildStarter,
      [NotNull] ISolutionBuilder solutionBuilder,
      [NotNull] IShellLocks shellLocks,
      [NotNull] ISolution solution,
      [NotNull] BuildRequestInfoGetter buildRequestInfoGetter) : base(launch, shellLocks, solution, buildRequestInfoGetter)
    {
      myBuildStarter = buildStarter;
      mySolutionBuilder = solutionBuilder;
      myShellLocks = shellLocks;
    }

    protected override System.Threading.Tasks.Task<SolutionBuilderRequest> ObtainSolutionBuilderRequest(CancellationToken cancellationToken)
    {
      var task = myBuildStarter.GetOrCreateStartBuildTask();
      // Runs only when the start task ran to completion, so t.Result holds a request and does not
      // throw.
      task.ContinueWith(t =>
      {
        var buildRequest = t.Result;
        // The token registration is disposed with the request's lifetime; on cancellation the
        // abort is scheduled under the main guard on that same lifetime.
        buildRequest.Lifetime.AddDispose(cancellationToken.Register(() => 
          myShellLocks.Tasks.StartNew(buildRequest.Lifetime, Scheduling.MainGuard, () =>
        {
          // Aborts only if this request is still the one the solution builder is running, leaving
          // any later build alone.
          if (mySolutionBuilder.TryGetCurrentRunningRequest() == buildRequest)
            buildRequest.Abort();
        })));
      }, System.Threading.Tasks.TaskContinuationOptions.OnlyOnRanToCompletion);

      // The caller gets the starter's task itself, not the continuation.
      return task;
    }
  }
}
