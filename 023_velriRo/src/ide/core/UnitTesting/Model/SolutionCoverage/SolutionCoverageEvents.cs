/*
 * Provides a per-solution CoverageStarted signal, created with the component lifetime and named
 * after the class and the property.
 */
using JetBrains.DataFlow;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.SolutionCoverage
{
  [SolutionComponent]
  internal class SolutionCoverageEvents : ISolutionCoverageEvents
  {
    public SolutionCoverageEvents(Lifetime lifetime)
    {
      CoverageStarted = new SimpleSignal(lifetime, nameof(SolutionCoverageEvents) + "." + nameof(CoverageStarted));
    }
    public ISimpleSignal CoverageStarted { get; }
  }
}
