/*
 * Runs the build stage of a unit test launch: a subclass supplies the solution build request, and
 * this base waits for that request to end and turns its outcome into a stage status, log lines and
 * launch data. Run marks the stage Running, awaits ObtainSolutionBuilderRequest and then the task
 * from ProcessBuildRequest, whose callback chooses between cancelled, failed and succeeded. On
 * success the built projects are stored on the launch and AfterBuild runs before the stage
 * finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.Diagnostics;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Features.SolutionBuilders;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.ReSharper.UnitTestFramework.Launch.Stages;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.Build
{
  public abstract class ContinuousTestingBuildStageBase : UnitTestLaunchStage.WithDefaultScheduler
  {
    /// <summary>
    /// Exposed to subclasses; the stage status, the output and the built-project data all go
    /// through this launch.
    /// </summary>
    [NotNull] protected readonly IUnitTestLaunch Launch;
    [NotNull] private readonly IShellLocks myShellLocks;
    [NotNull] private readonly ISolution mySolution;
    [NotNull] private readonly BuildRequestInfoGetter myRequestInfoGetter;

    protected ContinuousTestingBuildStageBase(
      [NotNull] IUnitTestLaunch launch,
      [NotNull] IShellLocks shellLocks,
      [NotNull] ISolution solution,
      [NotNull] BuildRequestInfoGetter requestInfoGetter)
    {
      mySolution = Assertion.NotNull(solution);
      myRequestInfoGetter = requestInfoGetter;
      Launch = Assertion.NotNull(launch);
      myShellLocks = shellLocks;
    }

    public override async Task Run(CancellationToken onCancel, CancellationToken onAbort)
    {
      try
      {
        Launch.StageStatus.Value = UnitTestLaunchStageStatus.Running;
        var buildRequest = await ObtainSolutionBuilderRequest(onCancel).ConfigureAwait(false);
        await ProcessBuildRequest(buildRequest).ConfigureAwait(false);
      }
      catch (AggregateException e)
      {
        // The flattened messages are logged and the stage is marked Error, then the exception is
        // rethrown unchanged.
        SetErrorStatus(e);
        throw;
      }
    }

    /// <summary>
    /// Runs after the built projects are stored on the launch and before the stage task completes,
    /// so Run does not return until this hook finishes.
    /// </summary>
    protected virtual Task AfterBuild()
    {
      return Task.CompletedTask;
    }

    protected abstract Task<SolutionBuilderRequest> ObtainSolutionBuilderRequest(CancellationToken token);

    private Task ProcessBuildRequest(SolutionBuilderRequest buildRequest)
    {
      var taskSource = new TaskCompletionSource<IEnumerable<IProject>>();
      // The completion source is completed only from this callback, so the await in Run lasts
      // until the build request ends.
      buildRequest.ContinueWith(buildRequest.Lifetime, async request =>
      {
        if (request.HasCancelled.Value)
        {
          taskSource.SetCanceled();
          return;
        }

        ISet<IProject> builtProjects;
        ICollection<IProject> projectsWithErrors;
        using (myShellLocks.UsingReadLock())
        {
          // Built projects are those the info getter reports as successful, and failing ones are
          // those with HasErrors set; both sets are read under the read lock.
          builtProjects = request.BuiltProjects(mySolution, prjBuild => myRequestInfoGetter.GetSuccess(prjBuild)).ToJetHashSet();
          projectsWithErrors = request.BuiltProjects(mySolution, prjBuild => prjBuild.HasErrors.Value);
        }

        string errorMessage;
        if (HasError(request, projectsWithErrors, out errorMessage))
        {
          // The status is set here because awaiting the faulted task rethrows the
          // ApplicationException itself, which the AggregateException handler in Run does not
          // catch.
          SetErrorStatus(errorMessage);
          taskSource.SetException(new ApplicationException(errorMessage));
          return;
        }

        SetSuccessStatus(builtProjects);
        Launch.PutData(BuildStage.BuiltProjects, builtProjects);

        await AfterBuild().ConfigureAwait(false);

        taskSource.SetResult(builtProjects);
      });

      return taskSource.Task;
    }

    private void SetSuccessStatus(ICollection<IProject> builtProjects)
    {
      Launch.StageStatus.Value = UnitTestLaunchStageStatus.Complete;

      Launch.Output.Info("{0} projects built", builtProjects.Count);
      Launch.Output.Verbose(
        builtProjects.Select(p => "    " + p.Name).Join(Environment.NewLine)
      );
    }

    private void SetErrorStatus(AggregateException exception)
    {
      var exceptionMessages = exception.Flatten().InnerExceptions.Select(e => e.Message);
      string errorMessage = "Failed to start build: " + exceptionMessages.Join(Environment.NewLine);
      SetErrorStatus(errorMessage);
    }

    private void SetErrorStatus(string errorMessage)
    {
      Launch.StageStatus.Value = UnitTestLaunchStageStatus.Error;
      Launch.Output.Error("Build failed: {0}", errorMessage);
    }

    private static bool HasError(SolutionBuilderRequest request,
      ICollection<IProject> failedProjects,
      out string errorMessage)
    {
      errorMessage = string.Empty;

      if (failedProjects.Count > 0)
      {
        // With failed projects A and B this gives two lines, one per project; failed projects take
        // precedence over the request-wide error flag, which takes precedence over the skipped
        // flag.
        errorMessage = failedProjects.Select(p => $"The build of project {p.Name} failed").Join(Environment.NewLine);
      }
      else if (request.HasErrors.Value)
      {
        errorMessage = "Build failed";
      }
      else if (request.Skipped.Value)
      {
        errorMessage = "Build skipped";
      }

      return !string.IsNullOrEmpty(errorMessage);
    }
  }
}
