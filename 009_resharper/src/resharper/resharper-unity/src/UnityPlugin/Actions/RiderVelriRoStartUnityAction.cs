/*
 * Adds a menu action that starts the Unity editor under the coverage service. Update shows the
 * action only when the data context has a Unity controller whose editor version is at least
 * 2018.3.0, and puts that version into the caption. Execute gathers the Unity controller, the
 * coverage controller and any extra editor arguments from the same context and passes them to
 * StartUnityWithCoverage, which builds the command line and launches the service.
 */
using System;
using JetBrains.DataFlow;
using JetBrains.velriRo.RiderPlugin.Backend.FrontendDataContext;
using JetBrains.velriRo.RiderPlugin.Backend.UnitTesting.UnityPlugin;
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.ReSharper.Host.Features.Unity;

namespace JetBrains.velriRo.RiderPlugin.Backend.UnitTesting.UnityPlugin.Actions
{
  [Action("RiderVelriRoStartUnityAction", "Start Unity with Coverage")]
  public class RiderVelriRoStartUnityAction : IExecutableAction, INeedMainThreadToUpdateAction
  {
    /// <summary>
    /// Lowest editor version offered; with System.Version ordering any 2018.2.x fails and 2018.3.0
    /// or any later version passes.
    /// </summary>
    private static readonly Version ourMinSupportedUnityVersion = new Version(2018, 3, 0);

    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var unityController = context.TryGetComponent<IUnityController>();
      if (unityController == null)
        return false;

      var unityVersion = unityController.GetUnityVersion();
      if (unityVersion < ourMinSupportedUnityVersion)
        return false;

      // The caption carries the detected editor version, so the user sees which editor will be
      // started.
      presentation.Text = "Start Unity " + unityController.GetPresentableUnityVersion() + " with Coverage";
      return true;
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var unityController = context.TryGetComponent<IUnityController>();
      var unityCoverageController = context.TryGetComponent<IRiderUnityCoverageController>();
      // Does nothing unless both controllers are available.
      if (unityController == null || unityCoverageController == null)
        return;

      unityCoverageController.StartUnityWithCoverage(unityController,
        context.GetData(RiderDataConstants.UnityExtraArguments));
    }
  }
}
