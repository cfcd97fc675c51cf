// Stand-in for the coverage tool's workspace client (JetBrains.velriRo.ClientCore): the workspaces open, their progress
// and health, the parameters of the workspace host process and the filters the engine adds of its own.
using System;
using System.Collections.Generic;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.Progress;
using JetBrains.Lifetimes;
using JetBrains.velriRo.Shared.Logging;
using JetBrains.velriRo.Workspace;
using JetBrains.velriRo.Workspace.Contract.Filtering;
using JetBrains.velriRo.Workspace.Contract.Infrastructure;

namespace JetBrains.velriRo.ClientCore.Workspaces
{
  /// <summary>The zone of the workspaces hosted out of the IDE's process.</summary>
  [ZoneDefinition]
  public interface IVelriRoExternalWorkspaceZone : IZone { }
}

namespace JetBrains.velriRo.ClientCore.Workspaces.Model.Interface
{
  public interface IWorkspacesRegistry
  {
    IEnumerable<IWorkspace> Workspaces { get; }
  }

  public interface IWorkspaceProgress
  {
    ProgressId Id { get; }
    /// <summary>Shows the engine's progress of this id on the indicator for the lifetime.</summary>
    void Bind(Lifetime lifetime, IProgressIndicator indicator);
  }

  public interface IWorkspaceProgressTracker
  {
    IWorkspaceProgress CreateProgress(Lifetime lifetime);
  }

  public interface IWorkspaceHealthTracker
  {
    bool HasCommunicationIssues { get; }
  }

  /// <summary>What a workspace was made for (the objects it was given).</summary>
  public interface IWorkspaceContext : JetBrains.velriRo.Shared.TypedContext.ITypedContext
  {
  }

  public sealed class WorkspaceCreationResult
  {
    public WorkspaceCreationResult(IWorkspace workspace, LifetimeDefinition workspaceLifetimeDefinition)
    {
      Workspace = workspace;
      WorkspaceLifetimeDefinition = workspaceLifetimeDefinition;
    }

    public IWorkspace Workspace { get; }
    /// <summary>Ends the workspace when terminated.</summary>
    public LifetimeDefinition WorkspaceLifetimeDefinition { get; }
  }

  public interface IWorkspaceFactory
  {
    /// <summary>Makes the solution's own workspace, open until the lifetime or the result's definition ends.</summary>
    System.Threading.Tasks.Task<WorkspaceCreationResult> CreateCoreAsync(Lifetime lifetime);
  }
}

namespace JetBrains.velriRo.ClientCore.Workspaces.Model.External
{
  /// <summary>How the workspace host process is started.</summary>
  public class DefaultWorkspaceHostProcessParameters
  {
    public DefaultWorkspaceHostProcessParameters(ILoggerProvider loggerProvider) { LoggerProvider = loggerProvider; }

    public ILoggerProvider LoggerProvider { get; }
    public virtual bool DebugModeEnabled => false;
  }
}

namespace JetBrains.velriRo.ClientCore.Filtering.Model.Interface
{
  /// <summary>The attributes that mark generated code.</summary>
  public interface IGeneratedCodeFiltersProvider
  {
    IEnumerable<AttributeFilter> GetAttributeFilters();
  }

  /// <summary>The modules of the runtime and the framework.</summary>
  public interface ISystemModuleFiltersProvider
  {
    IEnumerable<string> GetExcludeModuleMasks();
  }
}
