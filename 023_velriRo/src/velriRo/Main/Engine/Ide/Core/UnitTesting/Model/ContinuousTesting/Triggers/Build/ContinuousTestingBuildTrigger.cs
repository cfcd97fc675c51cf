/*
 * Turns solution builds started elsewhere into continuous-testing trigger signals. It watches the
 * builder's running request and drops empty requests, targets that are not building, and builds
 * registered by continuous testing or by the unit-test builder. It fires unless the suspender
 * reports suspension.
 */
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Features.SolutionBuilders;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.Util;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.Triggers.Build
{
  [SolutionComponent]
  internal class ContinuousTestingBuildTrigger : IContinuousTestingTrigger
  {
    private readonly ILogger myLogger;
    private readonly IContinuousTestingTriggerSuspender mySuspender;

    public ContinuousTestingBuildTrigger(
      Lifetime lifetime,
      ILogger logger,
      IContinuousTestingTriggerSuspender suspender,
      ISolutionBuilder solutionBuilder,
      IContinuousTestingOwnBuildsRegistry continuousTestingOwnBuildsRegistry,
      IUnitTestSolutionBuilder unitTestSolutionBuilder)
    {
      myLogger = logger;
      mySuspender = suspender;
      Fired = new Signal<ContinuousTestingTriggerEventArgs>(lifetime, "ContinuousTestingBuildTrigger.Fired");
      Fired.LogFirings(lifetime, myLogger);

      solutionBuilder.RunningRequest.Change.Advise_NoAcknowledgement(
        lifetime,
        args =>
        {
          if (args.New == null)
            return;

          if (!args.New.BuildSessionTarget.IsBuilding())
            return;

          // Without this check, a build started for a continuous-testing or unit-test run would
          // fire another trigger of its own.
          if (continuousTestingOwnBuildsRegistry.IsOwnBuild(args.New) ||
              unitTestSolutionBuilder.IsOwnBuild(args.New))
            return;

          OnBuildStarted();
        });
    }

    public ISignal<ContinuousTestingTriggerEventArgs> Fired { get; }

    private void OnBuildStarted()
    {
      // While suspended, the build is only logged and dropped. It is not deferred, so it never
      // fires later.
      if (mySuspender.IsSuspended())
      {
        myLogger.Verbose("Build event detected, but trigger is suspended now");
        return;
      }

      // The event argument is false; the controller reads BuildNeeded from these args when it
      // starts a pass.
      Fired.Fire(new ContinuousTestingTriggerEventArgs(false));
    }
  }
}
