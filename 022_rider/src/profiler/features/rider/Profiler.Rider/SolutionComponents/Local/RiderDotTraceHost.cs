/*
 * Binds the inherited RdHost to the dotTrace host model of the current solution when this solution
 * component is constructed.
 */
using JetBrains.DotTrace.Ide.Core.Common.SolutionComponents.Ui;
using JetBrains.ProjectModel;
using JetBrains.Rider.Model;
using JetBrains.ReSharper.Host.Features;

namespace JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local
{
  [SolutionComponent]
  public class RiderDotTraceHost : DotTraceHostContainerBase
  {
    public RiderDotTraceHost(SolutionModel solutionModel)
    {
      // The solution is read once, at construction time.
      RdHost = solutionModel.GetCurrentSolution().GetDotTraceHost();
    }
  }
}
