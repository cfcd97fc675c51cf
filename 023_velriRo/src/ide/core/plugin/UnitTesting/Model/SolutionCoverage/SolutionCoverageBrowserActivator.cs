/*
 * Fires ActivationRequested when a coverage run reaches its test controller stage. Each new
 * session is watched until it has a non-null launch within the session lifetime. A launch whose
 * host provider ID is not "Cover" is ignored, and so is a continuous testing launch.
 */
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Launch;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.SolutionCoverage
{
  [SolutionComponent]
  internal class SolutionCoverageBrowserActivator : ISolutionCoverageBrowserActivator
  {
    public SolutionCoverageBrowserActivator(
      Lifetime lifetime,
      IUnitTestSessionRepository unitTestSessionRepository,
      IShellLocks shellLocks)
    {
      // The signal is bound to the component lifetime.
      ActivationRequested = new SimpleSignal(lifetime, "SolutionCoverageBrowserActivator.ActivationRequested");

      unitTestSessionRepository.SessionCreated.Advise(lifetime, session =>
        {
          session.Launch
            .WhenNotNull(session.Lifetime, (launchLifetime, launch) =>
            {
              if (launch.HostProvider.ID != "Cover" ||
                  ContinuousTestingLaunchDetector.IsContinuousTestingLaunch(launch))
                return;

              // The subscription is tied to the launch lifetime, so no signal is fired once that
              // launch has ended.
              launch.StageStatus.When(launchLifetime, UnitTestLaunchStageStatus.TestController,
                lt => ActivationRequested.Fire());
            });
        }
      );
    }
    
    public ISimpleSignal ActivationRequested { get; }
  }
}
