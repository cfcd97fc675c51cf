/*
 * Fires continuous testing when the user saves in the IDE, but only while the trigger mode setting
 * is Save. The subscription to the frontend's save action lives on the lifetime supplied by When.
 * Saves that arrive while the suspender reports suspension are logged and ignored.
 */
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting.Settings;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Host.Features;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.Rider.Model;
using JetBrains.Util;

namespace JetBrains.velriRo.RiderPlugin.Backend.UnitTesting.ContinuousTesting.Triggers
{
  [SolutionComponent]
  internal class RiderContinuousTestingOnSaveTrigger : IContinuousTestingTrigger
  {
    private readonly ILogger myLogger;
    private readonly IContinuousTestingTriggerSuspender mySuspender;

    public RiderContinuousTestingOnSaveTrigger(
      Lifetime lifetime,
      ILogger logger,
      SolutionModel solutionModel,
      ISettingsStore settingsStore,
      IContinuousTestingTriggerSuspender suspender
    )
    {
      myLogger = logger;
      mySuspender = suspender;

      // Each firing is logged for the component's lifetime.
      Fired = new Signal<ContinuousTestingTriggerEventArgs>(lifetime, "RiderContinuousTestingOnSaveTrigger.Fired");
      Fired.LogFirings(lifetime, logger);

      // The trigger mode is read from the application-wide settings context.
      var boundToContextLive = settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide);
      boundToContextLive.GetValueProperty(lifetime, ContinuousTestingSettings.TriggerModeExpression).When(lifetime,
        ContinuousTestingTriggerMode.Save,
        triggerModeLifetime =>
        {
          // The solution model is looked up each time the mode becomes Save, not once at
          // construction.
          var solution = solutionModel.GetCurrentSolution();
          var ideActionsNotifier = solution.GetVelriRoModel().IdeActionsNotifier;
          // The handler ignores the event payload; every save goes through the suspension check in
          // OnSave.
          ideActionsNotifier.SaveActionPerformed.Advise(triggerModeLifetime, _ => OnSave());
        });
    }

    private void OnSave()
    {
      if (mySuspender.IsSuspended())
      {
        myLogger.Verbose("Save event detected, but trigger is suspended now");
        return;
      }

      // Each save-driven firing passes true in its event arguments.
      Fired.Fire(new ContinuousTestingTriggerEventArgs(true));
    }

    public ISignal<ContinuousTestingTriggerEventArgs> Fired { get; }
  }
}
