using JetBrains.DPA.Ide.Core.SolutionComponents;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Host.Features;
using JetBrains.Rider.Model;

namespace JetBrains.DPA.Ide.Rider.SolutionComponents
{
  [SolutionComponent]
  public class RiderDpaModelContainer : DpaModelContainer
  {
    /// <summary>
    /// The model is read once, in the constructor, from the solution's protocol model.
    /// </summary>
    public RiderDpaModelContainer(ISolution solution)
    {
      Model = solution.GetProtocolSolution().GetDpaModel();
    }
  }
}
