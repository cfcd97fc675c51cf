using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.velriRo.Workspace;

namespace JetBrains.velriRo.Ide.Core.Workspaces.Model.Interface
{
  /// <summary>The workspace whose coverage the editor shows: that of the feature with the highest priority that has one.</summary>
  public interface IActiveWorkspaceTracker
  {
    IProperty<IWorkspace> ActiveWorkspace { get; }
    void RegisterFeatureTracker(Lifetime lifetime, FeatureSpecificActiveWorkspaceTrackerBase tracker);
  }

  /// <summary>A feature's choice of the active workspace (the solution's coverage, the highlighting chosen).</summary>
  public abstract class FeatureSpecificActiveWorkspaceTrackerBase
  {
    protected FeatureSpecificActiveWorkspaceTrackerBase(Lifetime lifetime, IActiveWorkspaceTracker activeWorkspaceTracker)
    {
      ActiveWorkspace = new Property<IWorkspace>(lifetime, GetType().Name + ".ActiveWorkspace");
      activeWorkspaceTracker.RegisterFeatureTracker(lifetime, this);
    }

    public IProperty<IWorkspace> ActiveWorkspace { get; }
    public abstract int Priority { get; }
  }

  [ShellComponent]
  public class ActiveWorkspaceTracker : IActiveWorkspaceTracker
  {
    private readonly List<FeatureSpecificActiveWorkspaceTrackerBase> myTrackers = new List<FeatureSpecificActiveWorkspaceTrackerBase>();

    public ActiveWorkspaceTracker(Lifetime lifetime)
    {
      ActiveWorkspace = new Property<IWorkspace>(lifetime, "ActiveWorkspaceTracker.ActiveWorkspace");
    }

    public IProperty<IWorkspace> ActiveWorkspace { get; }

    public void RegisterFeatureTracker(Lifetime lifetime, FeatureSpecificActiveWorkspaceTrackerBase tracker)
    {
      lock (myTrackers) myTrackers.Add(tracker);
      lifetime.OnTermination(() =>
      {
        lock (myTrackers) myTrackers.Remove(tracker);
        Update();
      });
      tracker.ActiveWorkspace.Change.Advise(lifetime, _ => Update());
      Update();
    }

    private void Update()
    {
      lock (myTrackers)
        ActiveWorkspace.Value = myTrackers.Where(t => t.ActiveWorkspace.Value != null).OrderByDescending(t => t.Priority)
          .Select(t => t.ActiveWorkspace.Value).FirstOrDefault();
    }
  }

  /// <summary>Opens snapshots when the solution loads; done when <see cref="LoadingFinished"/> is.</summary>
  public interface ISnapshotsLoader
  {
    IProperty<bool> LoadingFinished { get; }
  }
}

namespace JetBrains.velriRo.Ide.Core.Workspaces.Model.External
{
  using JetBrains.Application.Settings;
  using JetBrains.Diagnostics;
  using JetBrains.velriRo.Interactive.Core.Workspaces.Model.External;
  using JetBrains.velriRo.Shared.Logging;

  /// <summary>How the IDE starts the workspace host process: with its log at the IDE's own level.</summary>
  public class IdeWorkspaceHostProcessParameters : WorkspaceHostProcessParameters
  {
    public IdeWorkspaceHostProcessParameters(Lifetime lifetime, ILoggerProvider loggerProvider, ISettingsStore settingsStore)
      : base(lifetime, loggerProvider, settingsStore) { }

    /// <summary>The level the workspace host process logs at, null for no log.</summary>
    public virtual LoggingLevel? LogLevel => JetBrains.Util.Logging.Logger.Level;
  }
}
