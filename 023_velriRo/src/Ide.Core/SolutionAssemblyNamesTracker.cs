/*
 * Keeps a map from project id to the names of that project's output assemblies and exposes all the
 * names as one list. The map is built lazily on the first read of AssemblyNames: under the shell
 * read lock, every project node is visited once. After that, project change and removal events
 * keep the map current and are also forwarded into AssemblyNamesChanged. A private lock object
 * keeps those event handlers from running at the same time as a reader, and the getter returns a
 * copied list rather than the live map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.velriRo.Ide.Core.Filtering.Model;
using JetBrains.velriRo.Ide.Core.Filtering.Model.Interface;
using JetBrains.velriRo.Ide.Core.SolutionInfrastructure.Model.Interface;
using JetBrains.velriRo.Workspace.Contract.SolutionBasedCoverageTree;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.velriRo.Ide.Core.Filtering.Model
{
  [SolutionComponent]
  public class SolutionAssemblyNamesTracker : ISolutionAssemblyNamesTracker
  {
    /// <summary>
    /// Keyed by project id so that all of a changed or removed project's old names can be dropped
    /// at once before the new ones are added.
    /// </summary>
    private readonly Lazy<OneToSetMap<string, string>> myProjectIdToAssemblyNamesMap;
    private readonly object myAssemblyNamesAccess = new object();
      
    public SolutionAssemblyNamesTracker(Lifetime lifetime, ISolutionStructureProvider solutionStructureProvider, IShellLocks shellLocks, ILogger logger)
    {
      AssemblyNamesChanged = new SimpleSignal(lifetime, "SolutionAssemblyNamesTracker.AssemblyNamesChanged");
      
      // ExecutionAndPublication runs this factory only once, even when several threads read first
      // at the same moment. The scan and the event subscriptions therefore happen a single time.
      myProjectIdToAssemblyNamesMap = new Lazy<OneToSetMap<string, string>>(() =>
      {
        using (shellLocks.UsingReadLock())
        {
          var result = new OneToSetMap<string, string>();
          logger.Verbose("Looking for assembly names in solution");
          
          solutionStructureProvider.TraverseSolutionTree(EmptyAction<SolutionFolderNode>.Instance,
            projectNode =>
            {
              foreach (var assembly in projectNode.OutputAssemblies)
              {
                result.Add(projectNode.Id, assembly.AssemblyName);
              }
            },
            CancellationToken.None);
          logger.Verbose("Found {0} assembly names", result.Values.Count);
            
          // Subscriptions are made only inside the factory, so AssemblyNamesChanged stays silent
          // until AssemblyNames has been read at least once.
          solutionStructureProvider.ProjectNodeRemoved.Advise(lifetime, id =>
          {
            lock (myAssemblyNamesAccess)
            {
              result.RemoveKey(id);
            }
          });

          solutionStructureProvider.ProjectNodeChanged.Advise(lifetime, args =>
          {
            lock (myAssemblyNamesAccess)
            {
              // A changed project replaces its whole entry. For example, a project that mapped to
              // A and B and now outputs only C ends up mapping to C alone.
              result.RemoveKey(args.Id);
              foreach (var assembly in args.Node.OutputAssemblies)
              {
                result.Add(args.Node.Id, assembly.AssemblyName);
              }
            }
          });

          solutionStructureProvider.ProjectNodeRemoved.FlowInto(lifetime, AssemblyNamesChanged);
          solutionStructureProvider.ProjectNodeChanged.FlowInto(lifetime, AssemblyNamesChanged);

          return result;
        }
      }, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public IEnumerable<string> AssemblyNames
    {
      get
      {
        var map = myProjectIdToAssemblyNamesMap.Value;
        // Copied to a list while holding the lock, so callers can enumerate the result while event
        // handlers keep editing the map.
        lock (myAssemblyNamesAccess)
          return map.Values.ToList();
      }
    }
    
    public ISimpleSignal AssemblyNamesChanged { get; }
  }
}
