/*
 * Keeps the observable Snapshots list limited to recent profiling snapshots that relate to the
 * open solution. Once the solution has loaded, it records each project's output file names under
 * the project's persistent ID and tracks which projects are web projects, and project model
 * changes add, remove or refresh those entries. Each such update fires a grouping event, and its
 * handler rebuilds the list: a snapshot passes if its process name is an output file name, if it
 * is an IIS or IIS Express snapshot in a web solution, or if it contains a module from those
 * outputs. The output map is guarded by a lock, while the web-project set is an immutable set that
 * is replaced on each write.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.changes;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Collections;
using JetBrains.DataFlow;
using JetBrains.Diagnostics;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.Lifetimes;
using JetBrains.Profiler.ProfilingSessions;
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;
using JetBrains.Profiler.Windows.Argument;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Interfaces;
using JetBrains.ProjectModel.ProjectItems.ProjectItemsContainers;
using JetBrains.ProjectModel.Tasks;
using JetBrains.ReSharper.Resources.Shell;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Interop;
using JetBrains.Util.Logging;

namespace JetBrains.DotTrace.Ide.Core.Common.SolutionComponents
{
  /// <summary>
  /// Ties these components to the dotTrace, viewer opener, snapshot management and project model
  /// zones.
  /// </summary>
  [ZoneMarker]
  public class ZoneMarker :
    IRequire<DotTrace.DataStructures.Zones.IDotTraceZone>,
    IRequire<JetBrains.Common.Util.Shell.IViewerOpenerZone>, IRequire<IPerformanceSnapshotManagementZone>, IRequire<IProjectModelZone>
  {
  }

  [SolutionComponent]
  public class SolutionSessionsProvider : ISolutionSessionsProvider
  {
    private static readonly ILogger ourLog = Logger.GetLogger<SolutionSessionsProvider>();

    public IListEvents<IRecentSnapshot> Snapshots { get; }

    /// <summary>
    /// Filled from change handlers and the background load task and read by the update handler, so
    /// every access goes through a lock on this map.
    /// </summary>
    private readonly OneToListMap<string, string> myProjectIdToOutputs = new OneToListMap<string, string>();

    /// <summary>
    /// Collects FireIncoming calls from project changes and raises Outgoing for the batch after the
    /// one-second interval, so a burst of changes causes one rebuild.
    /// </summary>
    private readonly GroupingEvent myUpdateEvent;
    /// <summary>
    /// A non-empty set marks the solution as a web solution for the IIS rule in WebHack.
    /// </summary>
    private ImmutableHashSet<string> myWebProjectsIds = ImmutableHashSet.Create<string>();

    public SolutionSessionsProvider(Lifetime lifetime, ISolution solution,
      IRecentSnapshotsCollection snapshotsCollection, ISolutionLoadTasksScheduler scheduler,
      JetBrains.Application.Threading.IThreading threading,
      ProjectContext dtrc22853Workaround,
      [NotNull] ChangeManager changeManager)
    {
      Snapshots = new ListEvents<IRecentSnapshot>(lifetime, "SolutionSessionsProvider.Session");

      // Each rebuild takes Next(), which ends the previous lifetime and so drops the earlier
      // FlowInto binding before a new one with fresh outputs is made.
      var listLifetime = new SequentialLifetimes(lifetime);

      myUpdateEvent = threading.CreateGroupingEvent(lifetime, "dotTrace.SolutionSessionsProvider",
        TimeSpan.FromSeconds(1));


      // All wiring waits until the solution has loaded, because project outputs are read from the
      // project model.
      scheduler.EnqueueTask(new SolutionLoadTask("SolutionSessionsProvider",
        SolutionLoadTaskKinds.PrioritizedDone | SolutionLoadTaskKinds.AfterDone,
        () =>
        {
          ourLog.Verbose("Executing solution load task");

          myUpdateEvent.Outgoing.Advise(lifetime, _ =>
          {
            using (LoggerStructuredEx.PerformanceCookie(ourLog, nameof(myUpdateEvent)))
            {
              JetHashSet<string> outputFileNames;
              // The outputs are copied into a hash set under the lock, so filtering works on a
              // stable set while projects keep changing and repeated names collapse.
              lock (myProjectIdToOutputs)
                outputFileNames = myProjectIdToOutputs.Values.ToJetHashSet();

              var isWebSolution = myWebProjectsIds.Any();

              // Mirrors the source collection into Snapshots without mapping, keeping only
              // snapshots that FilterSnapshot accepts.
              snapshotsCollection.Snapshots.FlowInto(listLifetime.Next(), Snapshots, __ => __, snapshot =>
                FilterSnapshot(snapshot, outputFileNames, isWebSolution));

              DumpState(outputFileNames, isWebSolution);
            }
          });


          changeManager.Changed2.Advise(lifetime, args =>
          {
            foreach (var change in args.ChangeMap.GetChanges<ProjectModelChange>())
              change.Accept(new ProjectModelChangeVisitor(this));
          });

          // Every project found at startup goes through AddProject, and each call fires the
          // grouping event, so the first filtered list appears after the batch interval.
          threading.Tasks.Queue(lifetime, () => UpdateSolutionData(solution));
        }));
    }

    private class ProjectModelChangeVisitor : RecursiveProjectModelChangeDeltaVisitor
    {
      private readonly SolutionSessionsProvider mySolutionStructureProvider;

      public ProjectModelChangeVisitor(SolutionSessionsProvider solutionStructureProvider)
      {
        mySolutionStructureProvider = solutionStructureProvider;
      }

      public override void VisitItemDelta(ProjectItemChange change)
      {
        // Only user-visible projects count; for a properties or target framework change, the
        // project is removed and added again so its outputs are recomputed.
        if (change.ProjectItem is IProject project && project.IsProjectFromUserView())
        {
          if (change.IsRemoved)
          {
            ourLog.Trace($"ProjectRemoved: {project}");
            mySolutionStructureProvider.RemoveProject(project);
          }
          else if (change.IsMovedIn || change.IsAdded)
          {
            ourLog.Trace($"ProjectAdded: {project}");
            mySolutionStructureProvider.AddProject(project);
          }
          else if (change.IsPropertiesChanged || change.IsTargetFrameworkChanged)
          {
            ourLog.Trace($"ProjectChanged: {project}");
            mySolutionStructureProvider.RemoveProject(project);
            mySolutionStructureProvider.AddProject(project);
          }
        }

        // The base call keeps the walk going into child item deltas.
        base.VisitItemDelta(change);
      }

      /// <summary>
      /// This empty override and the three that follow ignore assembly, SDK and project reference
      /// deltas, since only project items affect the tracked outputs.
      /// </summary>
      public override void VisitAssemblyDelta(AssemblyChange assemblyChange)
      {
      }

      public override void VisitAssemblyFileDelta(AssemblyFileChange change)
      {
      }

      public override void VisitSdkReferenceDelta(ProjectSdkReferenceChange projectSdkReferenceChange)
      {
      }

      public override void VisitProjectReferenceDelta(ProjectReferenceChange change)
      {
      }
    }

    private void AddProject(IProject project)
    {
      lock (myProjectIdToOutputs)
      {
        // Values are appended, so a project added twice without removal repeats names; the hash
        // set built in the update handler removes the repeats.
        myProjectIdToOutputs.AddValueRange(project.GetPersistentID(), GetOutputFileNames(project));
      }

      if (IsWebProject(project))
        myWebProjectsIds = myWebProjectsIds.Add(project.GetPersistentID());

      myUpdateEvent.FireIncoming();
    }

    private void RemoveProject(IProjectElement project)
    {
      lock (myProjectIdToOutputs)
      {
        myProjectIdToOutputs.RemoveKey(project.GetPersistentID());
      }

      myWebProjectsIds = myWebProjectsIds.Remove(project.GetPersistentID());

      myUpdateEvent.FireIncoming();
    }

    private void UpdateSolutionData(IProjectCollection solution)
    {
      using (LoggerStructuredEx.PerformanceCookie(ourLog, nameof(UpdateSolutionData)))
      using (ReadLockCookie.Create())
      {
        foreach (var project in solution.GetAllProjects())
          AddProject(project);

        DumpState(myProjectIdToOutputs.Values, myWebProjectsIds.Any());
      }
    }

    private static void DumpState(IEnumerable<string> outputFileNames, bool isWebSolution)
    {
      ourLog.Trace()?.Log($"ProjectOutputs: {string.Join(", ", outputFileNames)}. " +
                          $"IsWebSolution: {isWebSolution}");
    }

    private static bool IsWebProject(IProject project)
    {
      return project.IsWebProject() || project.IsWebApplication();
    }

    /// <summary>
    /// Keeps only the file name of each output path, dropping empty names.
    /// </summary>
    private static IEnumerable<string> GetOutputFileNames(IProject p) =>
      from fp in p.GetOutputFilePaths()
      let name = fp.Name
      where !StringUtil.IsNullOrEmpty(name)
      select name;

    private static bool FilterSnapshot(IRecentSnapshot snapshot, IReadOnlySet<string> projectOutputFileNames,
      bool isWebSolution)
    {
      // The checks short-circuit from left to right, so the module scan in MatchAssemblies runs
      // only when the first two rules fail.
      return MatchProcessName(snapshot, projectOutputFileNames) || WebHack(snapshot, isWebSolution) ||
             MatchAssemblies(snapshot, projectOutputFileNames);
    }

    private static bool MatchProcessName(IRecentSnapshot snapshot, IReadOnlySet<string> projectOutputFileNames)
    {
      return projectOutputFileNames.Contains(snapshot.ProcessName);
    }

    private static bool MatchAssemblies(IRecentSnapshot snapshot, IReadOnlySet<string> projectOutputFileNames)
    {
      return snapshot.ContainsModuleFrom(projectOutputFileNames);
    }

    private static bool WebHack(IRecentSnapshot snapshot, bool isWebSolution)
    {
      if (!isWebSolution)
        return false;

      // In a web solution, any IIS or IIS Express snapshot passes, whatever site it profiled; a
      // missing Configuration counts as no match.
      return snapshot.Configuration?.Argument is IISExpressArgument ||
             snapshot.Configuration?.Argument is IISArgument;
    }
  }
}
