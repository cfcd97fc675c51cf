/*
 * Schedules DPA start-up for after solution-dependent components exist. The scheduled task feeds
 * the enabled setting into the shared model's Enabled property. Each time Enabled becomes true, it
 * creates a solution scope and a run monitor bound to a lifetime that ends when Enabled turns
 * false or the outer lifetime ends. Requests arriving on the model's SetEnabled signal are written
 * back to the enabled component.
 */
using DPA.Plugin.Assembler;
using JetBrains.Application.Components;
using JetBrains.Application.Settings;
using JetBrains.Collections.Viewable;
using JetBrains.DataFlow;
using JetBrains.DPA.Ide.Core.Assembler;
using JetBrains.DPA.Ide.Core.IdeEvents;
using JetBrains.IDE.UI.Extensions.BeUtil;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Tasks;

namespace JetBrains.DPA.Ide.Core.SolutionComponents
{
  [SolutionComponent]
  public class IdeDpaEntryPoint
  {
    public IdeDpaEntryPoint(Lifetime lifetime, ISolution solution,
      IComponentContainer container, ISettingsStore settingsStore,
      IsIdeDpaEnabledComponent isEnabledComponent,
      ISolutionLoadTasksScheduler solutionLoadTasksScheduler,
      IDpaScopeConfigurator dpaScopeExtension)
    {
      solutionLoadTasksScheduler.EnqueueTask(new SolutionLoadTask(
        "Initialize DPA feature"
        , SolutionLoadTaskKinds.SolutionDependentComponentsInstantiated
        , () =>
        {
          // The model is read inside the task rather than in the constructor. A null Model here
          // would throw on the lines that follow.
          var dpaModel = solution.GetComponent<DpaModelContainer>().Model;

          {
            var isEnabledProperty = isEnabledComponent.IsEnabled;
            isEnabledProperty.FlowIntoRd(lifetime, dpaModel.Enabled);
            dpaModel.Enabled.View(lifetime, (dpaLifetime, isEnabled) =>
            {
              if (isEnabled)
              {
                var dpaSolutionScope = new DpaSolutionScope(dpaLifetime,
                  new CommonIdeDpaScopeConfigurator(container, dpaScopeExtension));
                // The monitor is not stored anywhere; it is given dpaLifetime, which bounds the
                // session it belongs to.
                var runMonitor =
                  new RunMonitor(dpaLifetime, dpaModel, dpaSolutionScope, settingsStore);
              }
            });
          }

          dpaModel.SetEnabled.Advise(lifetime, isEnabledComponent.SetEnabled);
        }));

    }

  }
}
