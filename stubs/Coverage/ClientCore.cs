// Stand-in for the coverage tool's workspace client (JetBrains.velriRo.ClientCore): the workspaces open, their progress
// and health, the parameters of the workspace host process and the filters the engine adds of its own.
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.Progress;
using JetBrains.Lifetimes;
using JetBrains.velriRo.Shared.LightContainer;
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
    ViewableWorkspaces Workspaces { get; }
  }

  /// <summary>The workspaces open, each for the lifetime it stays open.</summary>
  public sealed class ViewableWorkspaces : IEnumerable<IWorkspace>
  {
    private readonly List<IWorkspace> myItems = new List<IWorkspace>();
    private readonly JetBrains.DataFlow.Signal<IWorkspace> myAdded = new JetBrains.DataFlow.Signal<IWorkspace>("WorkspaceAdded");

    public int Count { get { lock (myItems) return myItems.Count; } }

    public void Add(IWorkspace workspace)
    {
      lock (myItems) myItems.Add(workspace);
      workspace.Lifetime.OnTermination(() => { lock (myItems) myItems.Remove(workspace); });
      myAdded.Fire(workspace);
    }

    /// <summary>Calls the handler for each workspace open now and later, with the workspace's lifetime.</summary>
    public void View(Lifetime lifetime, Action<Lifetime, IWorkspace> handler)
    {
      myAdded.Advise(lifetime, workspace => handler(Intersect(lifetime, workspace.Lifetime), workspace));
      foreach (var workspace in this.ToList()) handler(Intersect(lifetime, workspace.Lifetime), workspace);
    }

    private static Lifetime Intersect(Lifetime lifetime, Lifetime other)
    {
      var definition = Lifetime.Define(lifetime);
      other.OnTermination(definition.Terminate);
      return definition.Lifetime;
    }

    public IEnumerator<IWorkspace> GetEnumerator() { lock (myItems) return myItems.ToList().GetEnumerator(); }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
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

  public interface IWorkspaceFactory
  {
    /// <summary>Makes the solution's own workspace, open until the lifetime or the result's definition ends.</summary>
    System.Threading.Tasks.Task<JetBrains.velriRo.DataAccess.WorkspaceCreationResult> CreateCoreAsync(Lifetime lifetime);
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

namespace JetBrains.velriRo.DataAccess
{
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
}

namespace JetBrains.velriRo.ClientCore.Workspaces.Model.Interface
{
  public static class WorkspaceHealthEx
  {
    public static bool HasCommunicationIssues(this IWorkspace workspace) =>
      workspace.WorkspaceContainer.TryGetComponent<IWorkspaceHealthTracker>()?.HasCommunicationIssues ?? true;
  }
}
