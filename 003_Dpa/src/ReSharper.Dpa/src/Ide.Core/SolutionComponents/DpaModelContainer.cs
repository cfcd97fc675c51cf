/*
 * Holds the DpaModel shared by solution components; only subclasses can assign it.
 */
using JetBrains.ProjectModel;
using JetBrains.Rider.Model;

namespace JetBrains.DPA.Ide.Core.SolutionComponents
{
  [SolutionComponent]
  public class DpaModelContainer
  {
    public DpaModel Model { get; protected set; }
  }
}
