/*
 * Registers solution-level dependencies with the active profile configuration when this solution
 * component is created. It passes the solution lifetime and the host, so the registration is tied
 * to the solution's lifetime.
 */
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.DotTrace.DalInterface.Configurations;
using JetBrains.DotTrace.DataStructures.Enums;
using JetBrains.DotTrace.DataStructures.Other;
using JetBrains.DotTrace.DataStructures.Profiling;
using JetBrains.DotTrace.DataStructures.Timing;
using JetBrains.DotTrace.Dump;
using JetBrains.DotTrace.Ide.Rider.ShellComponents;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Util;
using JetBrains.Common.Util;
using JetBrains.Common.Util.DataPipes;
using JetBrains.DotTrace.Features.Remoting.Interfaces;
using JetBrains.DotTrace.Ide.Rider.Helpers.Actions;
using JetBrains.Application.Components;
using JetBrains.Application.Notifications;

namespace JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local.Snapshot
{
  [SolutionComponent]
  public class RiderProfileConfigurationManagerDependenciesProvider
  {
    public RiderProfileConfigurationManagerDependenciesProvider(Lifetime lifetime,
      RiderActiveProfileConfiguration sessionLauncher, RiderDotTraceHost host)
    {
      // This call is the component's only work, and the component keeps no state of its own.
      sessionLauncher.RegisterSolutionDependencies(lifetime, host);
    }
  }
}
