/*
 * Describes the solution's folders and projects as coverage-tree nodes, with signals for node
 * changes and removals, and lets the snapshots that consume this structure register to receive a
 * provider. The solution-scoped provider walks every project and reports it with one output
 * assembly per target framework. A separate component decides whether a build request succeeded;
 * its method is virtual so subclasses can replace it.
 */
using System;
using System.Linq;
using System.Threading;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.velriRo.Workspace.Contract.SolutionBasedCoverageTree;

namespace JetBrains.velriRo.Ide.Core.SolutionInfrastructure.Model.Interface
{
  /// <summary>
  /// Carries the id of the node that changed together with its new node value.
  /// </summary>
  public sealed class SolutionNodeChangedEventArgs<TNode>
  {
    public SolutionNodeChangedEventArgs(string id, TNode node)
    {
      Id = id;
      Node = node;
    }

    public string Id { get; }
    public TNode Node { get; }
  }

  /// <summary>The solution's folders and projects as the coverage tree groups them, and their changes.</summary>
  public interface ISolutionStructureProvider
  {
    /// <summary>
    /// Calls back once per node found, on the caller's thread, and stops with an exception when the
    /// token is cancelled.
    /// </summary>
    void TraverseSolutionTree(Action<SolutionFolderNode> onSolutionFolder, Action<ProjectNode> onProject, CancellationToken cancellationToken);
    ISignal<SolutionNodeChangedEventArgs<SolutionFolderNode>> SolutionFolderNodeChanged { get; }
    ISignal<SolutionNodeChangedEventArgs<ProjectNode>> ProjectNodeChanged { get; }
    ISignal<string> SolutionFolderNodeRemoved { get; }
    ISignal<string> ProjectNodeRemoved { get; }
  }

  /// <summary>The projects of the solution with the assemblies they build (the solution's folders are not read).</summary>
  [SolutionComponent]
  internal class SolutionStructureProvider : ISolutionStructureProvider
  {
    private readonly ISolution mySolution;

    public SolutionStructureProvider(Lifetime lifetime, ISolution solution)
    {
      mySolution = solution;
      SolutionFolderNodeChanged = new Signal<SolutionNodeChangedEventArgs<SolutionFolderNode>>(lifetime, "SolutionFolderNodeChanged");
      ProjectNodeChanged = new Signal<SolutionNodeChangedEventArgs<ProjectNode>>(lifetime, "ProjectNodeChanged");
      SolutionFolderNodeRemoved = new Signal<string>(lifetime, "SolutionFolderNodeRemoved");
      ProjectNodeRemoved = new Signal<string>(lifetime, "ProjectNodeRemoved");
    }

    /// <summary>
    /// Only projects are reported here; onSolutionFolder is never called.
    /// </summary>
    public void TraverseSolutionTree(Action<SolutionFolderNode> onSolutionFolder, Action<ProjectNode> onProject, CancellationToken cancellationToken)
    {
      foreach (var project in mySolution.GetAllProjects())
      {
        // The token is checked before each project, so cancelling throws
        // OperationCanceledException, and the projects already passed to onProject stay reported.
        cancellationToken.ThrowIfCancellationRequested();
        // Each target framework yields one ProjectOutputAssembly with the assembly name built for
        // that framework, so a project targeting two frameworks gives two entries.
        onProject(new ProjectNode(project.ProjectFileLocation.FullPath, null, project.Name,
          project.TargetFrameworkIds.Select(f => new ProjectOutputAssembly(project.GetOutputAssemblyName(f), f)).ToArray()));
      }
    }

    public ISignal<SolutionNodeChangedEventArgs<SolutionFolderNode>> SolutionFolderNodeChanged { get; }
    public ISignal<SolutionNodeChangedEventArgs<ProjectNode>> ProjectNodeChanged { get; }
    public ISignal<string> SolutionFolderNodeRemoved { get; }
    public ISignal<string> ProjectNodeRemoved { get; }
  }
}

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.Build
{
  using JetBrains.ProjectModel.Features.SolutionBuilders;

  /// <summary>Whether a build request succeeded: Rider's plug-in reads it from its own build, this from the request.</summary>
  [SolutionComponent]
  public class BuildRequestInfoGetter
  {
    /// <summary>
    /// Returns true only when the request has neither errors nor a cancellation; either flag on its
    /// own makes it false.
    /// </summary>
    public virtual bool GetSuccess(BuildRequestBase request) => !request.HasErrors.Value && !request.HasCancelled.Value;
  }
}

namespace JetBrains.velriRo.Ide.Core.SolutionBasedCoverageTree.Model
{
  using JetBrains.velriRo.Ide.Core.SolutionInfrastructure.Model.Interface;

  /// <summary>Takes the solution's structure into a snapshot's coverage tree.</summary>
  public interface ISolutionStructureConsumer
  {
    void SetSolutionStructureProvider(Lifetime lifetime, ISolutionStructureProvider provider);
  }

  /// <summary>The consumers of the snapshots open, which the solution's structure is given to.</summary>
  public interface ISolutionStructureConsumersRegistry
  {
    void RegisterConsumer(Lifetime lifetime, ISolutionStructureConsumer consumer);
    IViewable<ISolutionStructureConsumer> Consumers { get; }
  }
}
