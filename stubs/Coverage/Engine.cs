// Stand-in for the coverage engine and its workspace host process: workspaces made for a solution, each with its own
// container and the container of the snapshot open in it; the snapshot is kept in an XML file (Snapshot.cs) and shown
// as a coverage tree (CoverageTree.cs). The engine's shell services: the workspaces open, the filters of generated code
// and of the runtime's modules, loggers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Application;
using JetBrains.Application.Environment;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Util;
using JetBrains.Util.Logging;
using JetBrains.velriRo.ClientCore.Filtering.Model.Interface;
using JetBrains.velriRo.ClientCore.Workspaces.Model.Interface;
using JetBrains.velriRo.DataAccess;
using JetBrains.velriRo.Shared.LightContainer;
using JetBrains.velriRo.Shared.Logging;
using JetBrains.velriRo.Shared.TypedContext;
using JetBrains.velriRo.Workspace;
using JetBrains.velriRo.Workspace.ContainersFactory;
using JetBrains.velriRo.Workspace.Contract.Filtering;
using JetBrains.velriRo.Workspace.Contract.Infrastructure;
using JetBrains.velriRo.Workspace.Contract.WorkspaceCore;
using JetBrains.velriRo.Workspace.Contract.UnitTesting;

namespace JetBrains.velriRo.Engine
{
  [ShellComponent]
  public class WorkspacesRegistry : IWorkspacesRegistry
  {
    public ViewableWorkspaces Workspaces { get; } = new ViewableWorkspaces();
  }

  [ShellComponent]
  public class GeneratedCodeFiltersProvider : IGeneratedCodeFiltersProvider
  {
    public IEnumerable<AttributeFilter> GetAttributeFilters() => new[]
    {
      new AttributeFilter("System.CodeDom.Compiler.GeneratedCodeAttribute"),
      new AttributeFilter("System.Runtime.CompilerServices.CompilerGeneratedAttribute")
    };
  }

  [ShellComponent]
  public class SystemModuleFiltersProvider : ISystemModuleFiltersProvider
  {
    public IEnumerable<string> GetExcludeModuleMasks() => new[] { "mscorlib", "netstandard", "System", "System.*", "Microsoft.*" };
  }

  /// <summary>Deletes snapshots and the settings kept beside them.</summary>
  [ShellComponent]
  public class CoverageSnapshotManager : JetBrains.velriRo.DataAccess.SnapshotCore.Dal.Interface.ICoverageSnapshotManager
  {
    public bool TryDelete(JetBrains.Profiler.Snapshot.Interface.Storage.FileSystemStorageDescriptor descriptor)
    {
      try
      {
        File.Delete(descriptor.IndexFile.FullPath);
        File.Delete(descriptor.IndexFile.FullPath + ".settings");
        return true;
      }
      catch (IOException)
      {
        return false;
      }
    }
  }

  [ShellComponent]
  public class LoggerProvider : ILoggerProvider
  {
    public ILogger GetLogger(string category) => Logger.GetLogger(Type.GetType(category) ?? typeof(LoggerProvider));
  }

  /// <summary>The icons of the coverage tree's nodes: one per kind.</summary>
  [ShellComponent]
  public class CoverageNodeIconProvider : JetBrains.velriRo.Shared.CoverageTree.ICoverageNodeIconProvider
  {
    public JetBrains.UI.Icons.IconId GetIcon(JetBrains.velriRo.Shared.CoverageTree.CoverageNodeKind kind, JetBrains.velriRo.Shared.CoverageTree.CoverageNodeModifier modifier) =>
      new JetBrains.UI.Icons.IconId("CoverageTree." + kind);
  }

  /// <summary>Builds the containers of workspaces and snapshots from the plug-in classes marked for them.</summary>
  [ShellComponent]
  public class WorkspaceContainersFactory : ShellBasedWorkspaceContainersFactoryBase<WorkspaceClientModelComponentAttribute, SnapshotClientModelComponentAttribute>
  {
    public WorkspaceContainersFactory(ShellPartCatalogSet partsCatalogSet) : base(partsCatalogSet) { }
  }

  /// <summary>The objects a workspace was made with; for a solution's own workspace, the solution's components too.</summary>
  public sealed class WorkspaceContext : TypedContext, IWorkspaceContext
  {
    private readonly ISolution mySolution;

    public WorkspaceContext(ISolution solution) { mySolution = solution; }

    public new T TryGetValue<T>() where T : class =>
      base.TryGetValue<T>() ?? ((mySolution as JetBrains.ProjectModel.Solution)?.Container.TryResolve(typeof(T)) as T);

    T ITypedContext.TryGetValue<T>() => TryGetValue<T>();
  }

  public sealed class CoverageWorkspace : IWorkspace, IWorkspaceHealthTracker, IWorkspaceProgressTracker
  {
    public CoverageWorkspace(Lifetime lifetime, WorkspaceContainersFactory containersFactory, ILightContainer parent, WorkspaceContext context)
    {
      Lifetime = lifetime;
      SnapshotContainer = new Property<ILightContainer>(lifetime, "Workspace.SnapshotContainer");
      var snapshotManager = new WorkspaceSnapshotManager(lifetime, this, containersFactory, context);
      WorkspaceContainer = containersFactory.CreateWorkspaceContainer(lifetime, parent,
        new WorkspaceId(Guid.NewGuid()), this, snapshotManager, context);
    }

    public Lifetime Lifetime { get; }
    public ILightContainer WorkspaceContainer { get; }
    public IProperty<ILightContainer> SnapshotContainer { get; }

    /// <summary>The engine runs in the IDE's process here: nothing can break between them.</summary>
    public bool HasCommunicationIssues => false;

    public IWorkspaceProgress CreateProgress(Lifetime lifetime) => new WorkspaceProgress();

    private sealed class WorkspaceProgress : IWorkspaceProgress
    {
      public ProgressId Id { get; } = new ProgressId(Guid.NewGuid());
      public void Bind(Lifetime lifetime, IProgressIndicator indicator) { }
    }
  }

  /// <summary>Makes the workspaces of the solution open (a host provider asks for it in the shell): their containers are
  /// under the solution's.</summary>
  [ShellComponent]
  public class WorkspaceFactory : IWorkspaceFactory
  {
    private readonly WorkspaceContainersFactory myContainersFactory;
    private readonly WorkspacesRegistry myWorkspacesRegistry;
    private TaskCompletionSource<ISolution> mySolution = new TaskCompletionSource<ISolution>(TaskCreationOptions.RunContinuationsAsynchronously);
    private WorkspaceCreationResult myWorkspace;

    public WorkspaceFactory(WorkspaceContainersFactory containersFactory, WorkspacesRegistry workspacesRegistry)
    {
      myContainersFactory = containersFactory;
      myWorkspacesRegistry = workspacesRegistry;
    }

    /// <summary>Makes the workspaces of the solution while it is open.</summary>
    public void Bind(Lifetime lifetime, ISolution solution)
    {
      mySolution.TrySetResult(solution);
      lifetime.OnTermination(() => mySolution = new TaskCompletionSource<ISolution>(TaskCreationOptions.RunContinuationsAsynchronously));
    }

    /// <param name="lifetime">cancels the making; the workspace lives until the result's definition (or the solution) ends</param>
    /// <returns>the solution's workspace: one, made again once it has ended</returns>
    public Task<WorkspaceCreationResult> CreateCoreAsync(Lifetime lifetime) => mySolution.Task.ContinueWith(t =>
    {
      lifetime.ThrowIfNotAlive();
      lock (this)
      {
        if (myWorkspace != null && myWorkspace.WorkspaceLifetimeDefinition.Lifetime.IsAlive) return myWorkspace;
        var solution = t.Result;
        var definition = Lifetime.Define(solution.GetLifetime(), "Workspace");
        var parent = new LightContainer(((JetBrains.ProjectModel.Solution) solution).Container);
        var workspace = new CoverageWorkspace(definition.Lifetime, myContainersFactory, parent, new WorkspaceContext(solution));
        myWorkspacesRegistry.Workspaces.Add(workspace);
        return myWorkspace = new WorkspaceCreationResult(workspace, definition);
      }
    }, TaskScheduler.Default);
  }

  [SolutionComponent]
  public class SolutionWorkspaceFactoryBinder
  {
    public SolutionWorkspaceFactoryBinder(Lifetime lifetime, ISolution solution, WorkspaceFactory factory) => factory.Bind(lifetime, solution);
  }

  /// <summary>Opens snapshots in a workspace: the snapshot's data, its model and its container of components.</summary>
  public sealed class WorkspaceSnapshotManager : IWorkspaceSnapshotManager, ICumulativeSnapshotUpdater
  {
    private readonly TaskCompletionSource<bool> mySnapshotOpened = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
    private Task myLastTask;
    private readonly Lifetime myLifetime;
    private readonly CoverageWorkspace myWorkspace;
    private readonly WorkspaceContainersFactory myContainersFactory;
    private readonly WorkspaceContext myContext;
    private LifetimeDefinition mySnapshotLifetime;
    private bool myOpenRequested;

    public WorkspaceSnapshotManager(Lifetime lifetime, CoverageWorkspace workspace, WorkspaceContainersFactory containersFactory, WorkspaceContext context)
    {
      myLifetime = lifetime;
      myWorkspace = workspace;
      myContainersFactory = containersFactory;
      myContext = context;
      // the cumulative snapshot's changes wait for it to be open
      myLastTask = mySnapshotOpened.Task;
      SnapshotPersistenceMode = new Property<SnapshotPersistenceMode>(lifetime, "SnapshotPersistenceMode", JetBrains.velriRo.Workspace.Contract.WorkspaceCore.SnapshotPersistenceMode.OnWorkspaceClosed);
    }

    public IProperty<SnapshotPersistenceMode> SnapshotPersistenceMode { get; }
    public IProperty<bool> IgnoreTargetFrameworksWhenMatchingModules { get; } = new Property<bool>("IgnoreTargetFrameworksWhenMatchingModules", false);

    /// <summary>The model of the snapshot open, null while none is.</summary>
    public CoverageSnapshotModel Model { get; private set; }

    /// <summary>Opens the snapshot: the first at once, the changes waiting for it; another after the changes queued, the one
    /// open closed first (saved, as its mode says), so that the same snapshot read again keeps what it held.</summary>
    public Task OpenOrCreateCumulativeSnapshotAsync(string snapshotPath, bool create, ProgressId progressId)
    {
      void OpenFile()
      {
        try
        {
          mySnapshotLifetime?.Terminate();
          var snapshot = create ? new CoverageSnapshot() : CoverageSnapshot.Load(snapshotPath);
          if (create) snapshot.Save(snapshotPath);
          Open(snapshot, snapshotPath);
        }
        finally
        {
          mySnapshotOpened.TrySetResult(true);
        }
      }
      lock (this)
      {
        if (myOpenRequested) return myLastTask = myLastTask.ContinueWith(_ => OpenFile(), TaskScheduler.Default);
        myOpenRequested = true;
        return Task.Run(OpenFile);
      }
    }

    public Task WhenIdle() { lock (this) return myLastTask.ContinueWith(_ => { }); }

    /// <summary>Runs the change of the snapshot after those queued before, and shows it in the tree.</summary>
    public Task Update(Action<CoverageSnapshot> change)
    {
      lock (this)
        return myLastTask = myLastTask.ContinueWith(_ =>
        {
          var model = Model ?? throw new InvalidOperationException("No snapshot is open");
          lock (model.Snapshot) change(model.Snapshot);
          model.Rebuild();
        }, TaskScheduler.Default);
    }

    public Task<bool> AddDataFromAssembliesAsync(ProgressId progressId, string[] assemblyPaths, CoverageFilterSet coverageFilters, AttributeFilterSet attributeFilters)
    {
      var replaced = false;
      return Update(snapshot =>
      {
        foreach (var path in assemblyPaths.Where(p => File.Exists(p) && Included(Path.GetFileNameWithoutExtension(p), coverageFilters)))
          replaced |= snapshot.AddAssembly(path, TargetFrameworkOf(path), out _);
      }).ContinueWith(t => { t.GetAwaiter().GetResult(); return replaced; }, TaskContinuationOptions.ExecuteSynchronously);
    }

    public Task AddSnapshotAsync(ProgressId progressId, string snapshotPath, UnitTestSessionTestId coveringTest) =>
      Update(snapshot => snapshot.AddSnapshot(CoverageSnapshot.Load(snapshotPath), false, coveringTest.ToString()));

    /// <summary>The raw snapshots' groups are the map's tests. The stand-in's core measures a process as one group: its
    /// hits are those of all the tests the map names, which ran in it.</summary>
    public Task AddDataFromRawSnapshotsAsync(ProgressId progressId, string[] rawSnapshotPaths, string sessionId,
      IReadOnlyDictionary<string, JetBrains.ReSharper.TaskRunnerFramework.UnitTestPersistentElementId[]> groupNamesToElementIds, bool ignoreTargetFrameworks) =>
      Update(snapshot =>
      {
        var tests = groupNamesToElementIds.Values.SelectMany(ids => ids).Select(id => new UnitTestSessionTestId(sessionId, id).ToString()).ToArray();
        foreach (var path in rawSnapshotPaths) snapshot.AddSnapshot(CoverageSnapshot.Load(path), ignoreTargetFrameworks, tests);
      });

    public Task RemoveInvalidSessionsDataAsync(ProgressId progressId, string[] validSessionIds) =>
      Update(snapshot => snapshot.RemoveTests(test => UnitTestSessionTestId.Parse(test).SessionId is var id && id.Length > 0 && !validSessionIds.Contains(id)));

    public Task RemoveElementsDataAsync(ProgressId progressId, string sessionId, JetBrains.ReSharper.TaskRunnerFramework.UnitTestPersistentElementId[] elementIds) =>
      Update(snapshot => snapshot.RemoveTests(test => elementIds.Any(id => new UnitTestSessionTestId(sessionId, id).ToString() == test)));

    public Task RemoveSessionDataAsync(ProgressId progressId, string sessionId) =>
      Update(snapshot => snapshot.RemoveTests(test => UnitTestSessionTestId.Parse(test).SessionId == sessionId));

    public Task ApplyFiltersAsync(ProgressId progressId, CoverageFilterSet coverageFilters, AttributeFilterSet attributeFilters) =>
      Update(snapshot => snapshot.Assemblies.RemoveAll(a => !Included(a.Name, coverageFilters)));

    /// <summary>Whether an enabled include filter takes the module and no exclude filter of the whole module leaves it out.</summary>
    private static bool Included(string module, CoverageFilterSet filters) =>
      filters.IncludeFilters.Any(f => f.IsEnabled && Matches(f.ModuleMask, module)) &&
      !filters.ExcludeFilters.Any(f => f.IsEnabled && f.ClassMask == "*" && f.FunctionMask == "*" && Matches(f.ModuleMask, module));

    private static bool Matches(string mask, string name) =>
      System.Text.RegularExpressions.Regex.IsMatch(name, "^" + System.Text.RegularExpressions.Regex.Escape(mask).Replace("\\*", ".*").Replace("\\?", ".") + "$");

    /// <summary>The framework folder of a build's output (bin/Debug/net10.0/App.dll).</summary>
    private static string TargetFrameworkOf(string assemblyPath) => Path.GetFileName(Path.GetDirectoryName(assemblyPath));

    private void Open(CoverageSnapshot snapshot, string snapshotPath)
    {
      mySnapshotLifetime?.Terminate();
      mySnapshotLifetime = Lifetime.Define(myLifetime, "Snapshot");
      var snapshotLifetime = mySnapshotLifetime.Lifetime;
      var model = new CoverageSnapshotModel(snapshotLifetime, snapshot, snapshotPath);
      Model = model;
      snapshotLifetime.OnTermination(() =>
      {
        if (SnapshotPersistenceMode.Value == JetBrains.velriRo.Workspace.Contract.WorkspaceCore.SnapshotPersistenceMode.OnWorkspaceClosed) snapshot.Save(snapshotPath);
        if (Model == model) Model = null;
      });
      var container = myContainersFactory.CreateSnapshotContainer(snapshotLifetime, myWorkspace.WorkspaceContainer, model, myContext);
      myWorkspace.SnapshotContainer.SetValue(snapshotLifetime, container);
      mySnapshotOpened.TrySetResult(true);
    }
  }
}
