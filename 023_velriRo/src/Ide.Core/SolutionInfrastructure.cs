/*
 * Lets shell-level components see the current solution. A solution-scoped nested component records
 * the solution on the shell tracker when it opens and clears it when it closes, firing the shell's
 * signals in between.
 */
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;

namespace JetBrains.velriRo.Ide.Core.SolutionInfrastructure.Model.Interface
{
  /// <summary>The solution open (if any), for the shell's components.</summary>
  public interface ISolutionStateTracker
  {
    ISolution Solution { get; }
    ISignal<ISolution> AfterSolutionContainerCreated { get; }
    ISignal<ISolution> AfterSolutionOpened { get; }
  }

  [ShellComponent]
  public class SolutionStateTracker : ISolutionStateTracker
  {
    public SolutionStateTracker(Lifetime lifetime)
    {
      AfterSolutionContainerCreated = new Signal<ISolution>(lifetime, "SolutionStateTracker.AfterSolutionContainerCreated");
      AfterSolutionOpened = new Signal<ISolution>(lifetime, "SolutionStateTracker.AfterSolutionOpened");
    }

    public ISolution Solution { get; private set; }
    public ISignal<ISolution> AfterSolutionContainerCreated { get; }
    public ISignal<ISolution> AfterSolutionOpened { get; }

    /// <summary>Tells the solution opened, and forgets it when it closes.</summary>
    [SolutionComponent]
    public class SolutionTracking
    {
      public SolutionTracking(Lifetime lifetime, ISolution solution, SolutionStateTracker tracker)
      {
        // Solution is set before either signal fires, so handlers can read it. Container-created
        // always fires just before opened, both from this constructor, and the reset to null runs
        // when the solution's lifetime ends.
        tracker.Solution = solution;
        lifetime.OnTermination(() => tracker.Solution = null);
        tracker.AfterSolutionContainerCreated.Fire(solution);
        tracker.AfterSolutionOpened.Fire(solution);
      }
    }
  }
}
