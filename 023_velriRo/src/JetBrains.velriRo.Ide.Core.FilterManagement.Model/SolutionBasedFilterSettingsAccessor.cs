/*
 * Makes the base filter settings accessor follow the open solution. Whenever a solution opens, a
 * live settings context bound to that solution's lifetime is handed to AdviseChange, so filter
 * changes are tracked only while that solution stays open. Reads use a smart context range for the
 * current solution, or the base range when no solution is open.
 */
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.velriRo.Ide.Core.SolutionInfrastructure.Model.Interface;
using JetBrains.velriRo.Interactive.Core.FilterManagement.Model;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.DataContext;

namespace JetBrains.velriRo.Ide.Core.FilterManagement.Model
{
  [ShellComponent]
  public class SolutionBasedFilterSettingsAccessor : FilterSettingsAccessor
  {
    private readonly ISolutionStateTracker mySolutionStateTracker;

    public SolutionBasedFilterSettingsAccessor(Lifetime lifetime, ISettingsStore settingsStore,
      ISolutionStateTracker solutionStateTracker)
      : base(lifetime, settingsStore)
    {
      mySolutionStateTracker = solutionStateTracker;
      // The same solution data context is passed as both ends of the custom range, and the binding
      // ends with the solution's lifetime.
      solutionStateTracker.AfterSolutionOpened.Advise(lifetime, solution => AdviseChange(solution.GetLifetime(),
        settingsStore.BindToContextLive(solution.GetLifetime(), ContextRange.Custom(solution.ToDataContext(), solution.ToDataContext()))));
    }

    protected override ContextRange GetContextRange()
    {
      var solution = mySolutionStateTracker.Solution;
      if (solution == null)
        return base.GetContextRange();

      return ContextRange.Smart(solution.ToDataContext());
    }
  }
}
