/*
 * Holds the DotTraceHost model as a solution component; it is null until a derived class sets it.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.ProjectModel;
using JetBrains.Rd;
using JetBrains.Rider.Model;

namespace JetBrains.DotTrace.Ide.Core.Common.SolutionComponents.Ui
{
  [SolutionComponent]
  public class DotTraceHostContainerBase
  {
    public DotTraceHost RdHost { get; protected set; }
  }
}
