/*
 * Activates the DPA and common IDE zones; the check below returns true unconditionally.
 */
using JetBrains.Application.Environment;
using JetBrains.Common.Ide.Core.SolutionComponents;
using DPA.Plugin;

namespace JetBrains.DPA.Ide.RiderActivator.Activators
{
  [ZoneActivator]
  public class Activator : IActivate<IDpaZone>, IActivate<IDotCommonIdeZone>
  {
    public bool ActivatorEnabled()
    {
        return true;
    }
  }
}
