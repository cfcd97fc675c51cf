/*
 * Hands the session launcher the solution lifetime, the host and the snapshot activator at
 * construction, so the launcher can use them only while the solution lifetime lasts.
 */
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.Common.Util;
using JetBrains.Common.Util.DataPipes;
using JetBrains.DataFlow;
using JetBrains.DotTrace.Dump;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.DotTrace.Ide.Rider.ShellComponents;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local.Snapshot
{
  [SolutionComponent]
  public class SessionLauncherSolutionDependenciesProvider
  {
    public SessionLauncherSolutionDependenciesProvider(Lifetime lifetime, RiderSessionLauncher sessionLauncher, RiderDotTraceHost host, 
      ISnapshotActivator snapshotActivator)
    {
      sessionLauncher.RegisterSolutionDependencies(lifetime, host, snapshotActivator);
    }
  }
}
