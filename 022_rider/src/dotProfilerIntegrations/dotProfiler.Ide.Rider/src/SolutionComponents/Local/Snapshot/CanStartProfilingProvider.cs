/*
 * Each change of the host's DisableProfiling flag is passed to the launcher negated, so true turns
 * off profiling starts.
 */
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;

namespace JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local.Snapshot
{
  [SolutionComponent]
  public class CanStartProfilingProvider
  {
    public CanStartProfilingProvider(Lifetime lifetime, ICanStartProfilingFacade sessionLauncher, RiderDotTraceHost host)
    {
      var isProfilingAvailable = host.RdHost.DisableProfiling;
      isProfilingAvailable.Advise(lifetime, t =>
      {
        sessionLauncher.SetCanStart(!t);
      });
    }
  }
}
