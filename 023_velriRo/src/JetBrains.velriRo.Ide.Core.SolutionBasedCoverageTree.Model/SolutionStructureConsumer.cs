/*
 * Feeds the solution structure into the solution-based coverage tree builder. The constructor
 * registers this consumer with the consumers registry. Once a structure provider is handed over
 * through SetSolutionStructureProvider, each folder or project change or removal is forwarded to
 * the builder as an incremental update, and one full rebuild is started from a walk of the whole
 * tree. The tree is reset when that provider's lifetime ends. Builder tasks are not awaited here;
 * their faults are only logged.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.velriRo.Ide.Core.SolutionInfrastructure.Model.Interface;
using JetBrains.velriRo.Shared.Tasks;
using JetBrains.velriRo.Workspace;
using JetBrains.velriRo.Workspace.Contract.SolutionBasedCoverageTree;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace JetBrains.velriRo.Ide.Core.SolutionBasedCoverageTree.Model
{
  [SnapshotClientModelComponent]
  internal class SolutionStructureConsumer : ISolutionStructureConsumer
  {
    private readonly Lifetime myLifetime;
    private readonly ILogger myLogger;
    private readonly ISolutionBasedCoverageTreeBuilder mySolutionBasedCoverageTreeBuilder;
    private readonly IShellLocks myShellLocks;
      
    public SolutionStructureConsumer(
      Lifetime lifetime,
      [NotNull] ILogger logger,
      [NotNull] ISolutionBasedCoverageTreeBuilder solutionBasedCoverageTreeBuilder,
      [NotNull] ISolutionStructureConsumersRegistry solutionStructureConsumersRegistry,
      [NotNull] IShellLocks shellLocks)
    {
      myLifetime = lifetime;
      myLogger = logger ?? throw new ArgumentNullException(nameof(logger));
      mySolutionBasedCoverageTreeBuilder = solutionBasedCoverageTreeBuilder ?? throw new ArgumentNullException(nameof(solutionBasedCoverageTreeBuilder));
      myShellLocks = shellLocks ?? throw new ArgumentNullException(nameof(shellLocks));

      solutionStructureConsumersRegistry.RegisterConsumer(lifetime, this);
    }

    /// <summary>
    /// Collects all folder and project nodes in one pass and hands them to RebuildTree. The walk
    /// runs under the shell read lock and gets the lifetime. The rebuild starts only after
    /// switching to the free-threaded scheduler, outside the lock block.
    /// </summary>
    private async Task CreateAllSolutionNodes(ISolutionStructureProvider solutionStructureProvider, Lifetime lifetime)
    {
      // May yield first, so the walk need not run inside the caller's synchronous
      // SetSolutionStructureProvider call.
      await myShellLocks.Tasks.YieldIfNeeded(lifetime);

      var solutionFolderNodes = new List<SolutionFolderNode>();
      var projectNodes = new List<ProjectNode>();

      using (myShellLocks.UsingReadLock())
      {
        solutionStructureProvider.TraverseSolutionTree(
          solutionFolderNode => { solutionFolderNodes.Add(solutionFolderNode); },
          projectNode => { projectNodes.Add(projectNode); },
          lifetime);
      }

      await myShellLocks.Tasks.YieldTo(lifetime, Scheduling.FreeThreaded);

      mySolutionBasedCoverageTreeBuilder.RebuildTree(solutionFolderNodes, projectNodes).LogOnFaulted(myLogger);
    }
    
    public void SetSolutionStructureProvider(Lifetime lifetime, ISolutionStructureProvider provider)
    {
      // Registered first, so the builder's tree does not outlive the provider that filled it.
      lifetime.OnTermination(() => mySolutionBasedCoverageTreeBuilder.ResetTree());

      provider.SolutionFolderNodeChanged.Advise(lifetime, args => mySolutionBasedCoverageTreeBuilder.AddOrUpdateSolutionFolderNode(args.Id, args.Node).LogOnFaulted(myLogger));
      provider.ProjectNodeChanged.Advise(lifetime, args => mySolutionBasedCoverageTreeBuilder.AddOrUpdateProjectNode(args.Id, args.Node).LogOnFaulted(myLogger));
      
      // Folder and project removals both go to the same RemoveSolutionNode call, which takes only
      // the id.
      provider.SolutionFolderNodeRemoved.Advise(lifetime, id => mySolutionBasedCoverageTreeBuilder.RemoveSolutionNode(id).LogOnFaulted(myLogger));
      provider.ProjectNodeRemoved.Advise(lifetime, id => mySolutionBasedCoverageTreeBuilder.RemoveSolutionNode(id).LogOnFaulted(myLogger));

      CreateAllSolutionNodes(provider, lifetime).LogOnFaulted(myLogger);
    }
  }
}
