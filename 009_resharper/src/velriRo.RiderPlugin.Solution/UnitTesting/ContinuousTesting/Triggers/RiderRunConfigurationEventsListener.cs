/*
 * Suspends continuous testing triggers whenever the frontend reports that a process start has been
 * scheduled.
 */
using JetBrains.Application.Threading;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Host.Features;
using JetBrains.Rider.Model;

namespace JetBrains.velriRo.RiderPlugin.Backend.UnitTesting.ContinuousTesting.Triggers
{
  [SolutionComponent]
  internal class RiderRunConfigurationEventsListener
  {
    public RiderRunConfigurationEventsListener(
      Lifetime lifetime,
      SolutionModel solutionModel,
      IContinuousTestingTriggerSuspender continuousTestingTriggerSuspender,
      IThreading threading
    )
    {
      var solution = solutionModel.GetCurrentSolution();
      var ideActionsNotifier = solution.GetVelriRoModel().IdeActionsNotifier;

      // Each scheduled start calls Suspend again with the component's own lifetime rather than a
      // per-event one, and the event payload is ignored.
      ideActionsNotifier.ProcessStartScheduled.Advise(lifetime, x =>
      {
        continuousTestingTriggerSuspender.Suspend(lifetime);
      });
    }
  }
}
