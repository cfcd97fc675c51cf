/*
 * Keeps at most one workspace's snapshot as the source of highlighting and keeps that choice in
 * step with two saved settings: an application-wide on/off flag and, per solution, the location of
 * the snapshot that had highlighting on. Each snapshot's own enabled flag drives the shared
 * ActiveWorkspace value, and ActiveWorkspace in turn switches the previously active snapshot off.
 * Changes flow both ways: snapshot flags write the settings, and edits to the application-wide
 * flag switch the snapshot flags. Once every snapshot loader of a new solution has finished, a
 * saved "on" flag with no active workspace is cleared up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.velriRo.ClientCore.Workspaces.Model.Interface;
using JetBrains.velriRo.Ide.Core.Highlighting.Model.Interface;
using JetBrains.velriRo.Ide.Core.Settings.Model.Interface;
using JetBrains.velriRo.Ide.Core.SolutionInfrastructure.Model.Interface;
using JetBrains.velriRo.Ide.Core.Workspaces.Model.Interface;
using JetBrains.velriRo.Shared.LightContainer;
using JetBrains.velriRo.Workspace;
using JetBrains.velriRo.Workspace.Contract.SnapshotCore;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Util;
using System.Linq.Expressions;

namespace JetBrains.velriRo.Ide.Core.Highlighting.Model
{
  [ShellComponent]
  // ReSharper disable once UnusedType.Global
  internal class HighlightingManager : FeatureSpecificActiveWorkspaceTrackerBase, IGlobalHighlightingState
  {
    static readonly Expression<Func<HighlightingSettings, bool>> ourHighlightingEnabledExp = s => s.HighlightingEnabled;
    static readonly Expression<Func<HighlightingSettings, string>> ourHighlightingSourceSnapshotLocationExp = s => s.HighlightingSourceSnapshotLocation;
    
    readonly ISettingsStore mySettingsStore;
    readonly ISolutionStateTracker mySolutionStateTracker;
    readonly IWorkspacesRegistry myWorkspacesRegistry;
    readonly IActiveWorkspaceTracker myActiveWorkspaceTracker;

    public HighlightingManager(Lifetime lifetime, ISettingsStore settingsStore, ISolutionStateTracker solutionStateTracker, IWorkspacesRegistry workspacesRegistry, IActiveWorkspaceTracker activeWorkspaceTracker) 
      : base(lifetime, activeWorkspaceTracker)
    {
      mySettingsStore = settingsStore;
      mySolutionStateTracker = solutionStateTracker;
      myWorkspacesRegistry = workspacesRegistry;
      myActiveWorkspaceTracker = activeWorkspaceTracker;
      // True exactly while some workspace is active for highlighting.
      HighlightingEnabled = PropertyBinding.CreateIsNotNull(ActiveWorkspace, lifetime);

      // Each Next() ends the previous lifetime, so a location write still waiting for a solution
      // is dropped when a newer enable or disable arrives.
      var highlightingStateLifetimes = new SequentialLifetimes(lifetime);

      workspacesRegistry.Workspaces.View(lifetime, (workspaceLifetime, workspace) =>
        {
          workspace.SnapshotContainer.ForEachValue_NotNull(workspaceLifetime, (snapshotLifetime, snapshotContainer) =>
            {
              // Saved settings pick the initial state only while nothing is active yet; later
              // snapshots start with the property's default.
              if (ActiveWorkspace.Value == null)
                SetInitialSnapshotHighlightingState(snapshotContainer);
              
              var snapshotHighlightingState = snapshotContainer.GetComponent<ISnapshotHighlightingState>();
              // valueLifetime lasts while this snapshot's flag stays true and ends when it turns
              // false or the snapshot goes away.
              snapshotHighlightingState.HighlightingEnabled.WhenTrue(
                snapshotLifetime, valueLifetime =>
                {
                  ActiveWorkspace.Value = workspace;
                  valueLifetime.OnTermination(() =>
                  {
                    // Another workspace may have taken over in the meantime; only clear the value
                    // if it is still this one.
                    if (ActiveWorkspace.Value == workspace)
                      ActiveWorkspace.Value = null;
                  });
                });
              
              // If A is active and B's snapshot turns on, B becomes active and A is switched off.
              // When A's flag then goes false, ActiveWorkspace is B, not null, so the saved
              // settings are left as B wrote them.
              snapshotHighlightingState.HighlightingEnabled.Change.Advise_HasNew(snapshotLifetime, args =>
                {
                  if (args.New)
                  {
                    OnSnapshotHighlightingEnabled(highlightingStateLifetimes.Next(), snapshotContainer);
                  }
                  else if (ActiveWorkspace.Value == null)
                  {
                    OnHighlightingDisabled(highlightingStateLifetimes.Next());
                  }
                });
            });
        });

      // Fires only for a non-null new value; this enforces a single enabled snapshot by turning
      // off the one that was active before.
      ActiveWorkspace.Change.Advise_NewNotNull(lifetime, args =>
      {
        var oldSnapshotContainer = args.Old?.SnapshotContainer.Value;
        if (oldSnapshotContainer != null)
          oldSnapshotContainer.GetComponent<ISnapshotHighlightingState>().HighlightingEnabled.Value = false;
      });

      var hasSavedHighlightingEnabledSetting = mySettingsStore
        .BindToContextLive(lifetime, ContextRange.ApplicationWide)
        .GetValueProperty(lifetime, ourHighlightingEnabledExp);
      // Reacts only to later changes of the stored flag, not to its value at subscription.
      hasSavedHighlightingEnabledSetting.Change.Advise_NoAcknowledgement(lifetime, args => OnHighlightingEnabledSettingChanged(args.New));
      
      mySolutionStateTracker.AfterSolutionContainerCreated.Advise(lifetime, solution =>
      {
        var solutionLifetime = solution.GetLifetime();
        var loaders = solution.GetComponents<ISnapshotsLoader>();
        // With no loaders this is simply true; with loaders L1 and L2 it is And(And(True, L1),
        // L2).
        var snapshotsLoadingFinished = CreateSnapshotsLoadingFinishedProperty(solutionLifetime, loaders);
        snapshotsLoadingFinished.WhenTrueOnce(solutionLifetime, () =>
        {
          OnSnapshotsLoadingFinished(solution);
        });
      });
    }

    /// <summary>
    /// Enables the snapshot when the saved flag is on and either no location is saved (including
    /// when there is no solution) or the saved location equals this snapshot's location.
    /// </summary>
    void SetInitialSnapshotHighlightingState(ILightContainer snapshotContainer)
    {
      var higlightingEnabled = false;
      var savedHL = mySettingsStore.BindToContextTransient(ContextRange.ApplicationWide).GetValue(ourHighlightingEnabledExp);
      if (savedHL)
      {
        var savedSnapshot = GetSavedHighlightingSourceSnapshotLocation();
        if (savedSnapshot.IsNullOrEmpty())
        {
          higlightingEnabled = true;
        }
        else
        {
          var snapshot = snapshotContainer.GetComponent<ISnapshotLocationProvider>().SnapshotLocation.Value;
          if (snapshot == savedSnapshot)
            higlightingEnabled = true;
        }
      }

      var snapshotHighlightingState = snapshotContainer.GetComponent<ISnapshotHighlightingState>();
      snapshotHighlightingState.HighlightingEnabled.Value = higlightingEnabled;
    }

    /// <summary>
    /// Records that highlighting is on and remembers which snapshot it came from in the solution's
    /// personal settings.
    /// </summary>
    void OnSnapshotHighlightingEnabled(Lifetime lifetime, ILightContainer snapshotContainer)
    {
      UpdateHighlightingEnabledSettingIfNeeded(true);
      var snapshotLocationProvider = snapshotContainer.GetComponent<ISnapshotLocationProvider>();
      SaveHighlightingSourceSnapshotLocation(lifetime, snapshotLocationProvider.SnapshotLocation.Value);
    }

    /// <summary>
    /// Turns the flag off and stores an empty location, which SetInitialSnapshotHighlightingState
    /// treats as "any snapshot".
    /// </summary>
    void OnHighlightingDisabled(Lifetime lifetime)
    {
      UpdateHighlightingEnabledSettingIfNeeded(false);
      SaveHighlightingSourceSnapshotLocation(lifetime, string.Empty);
    }

    void UpdateHighlightingEnabledSettingIfNeeded(bool value)
    {
      // Skips the write when the stored value already matches.
      var boundSettingsStore = mySettingsStore.BindToContextTransient(ContextRange.ApplicationWide);
      var current = boundSettingsStore.GetValue(ourHighlightingEnabledExp);
      if (current != value)
        boundSettingsStore.SetValue(ourHighlightingEnabledExp, value);
    }

    /// <summary>
    /// Writes into the current solution at once; with no solution open it waits for the next
    /// created solution, writes once and stops listening. Ending the given lifetime first cancels
    /// the pending write.
    /// </summary>
    void SaveHighlightingSourceSnapshotLocation(Lifetime lifetime, string snapshotLocation)
    {
      void updateSettings(ISolution solution)
      {
        var settings = solution.GetComponent<IPersonalSolutionSettingsProvider>();
        settings.SetValue((HighlightingSettings s) => s.HighlightingSourceSnapshotLocation, snapshotLocation);
      }

      if (mySolutionStateTracker.Solution != null)
      {
        updateSettings(mySolutionStateTracker.Solution);
      }
      else
      {
        var waitForSolutionLifetimeDef = Lifetime.Define(lifetime);
        mySolutionStateTracker.AfterSolutionContainerCreated.Advise(waitForSolutionLifetimeDef.Lifetime, solution =>
        {
          // Terminating first makes the subscription one-shot.
          waitForSolutionLifetimeDef.Terminate();
          updateSettings(solution);
        });
      }
    }
    
    /// <summary>
    /// Returns an empty string when no solution is open.
    /// </summary>
    string GetSavedHighlightingSourceSnapshotLocation()
    {
      if (mySolutionStateTracker.Solution == null)
        return string.Empty;

      var personalSettings = mySolutionStateTracker.Solution.GetComponent<IPersonalSolutionSettingsProvider>();
      return personalSettings.GetValue(ourHighlightingSourceSnapshotLocationExp);
    }

    static IProperty<bool> CreateSnapshotsLoadingFinishedProperty(Lifetime lifetime, IEnumerable<ISnapshotsLoader> loaders)
    {
      var propertyToCheckEnabled = loaders.Aggregate((IProperty<bool>) PropertyBinding.True,
        (current, loader) => PropertyBinding.CreateAnd(lifetime, current, loader.LoadingFinished));
      var result = new Property<bool>(lifetime, "HighlightingManager.SnapshotsLoadingFinished");
      // The combined value is passed into a separate named property via FlowDeferredInto rather
      // than returned directly.
      propertyToCheckEnabled.FlowDeferredInto(lifetime, result);
      return result;
    }

    /// <summary>
    /// Runs once per solution after all loaders finish. It handles the case where the saved flag is
    /// on but no snapshot became active.
    /// </summary>
    void OnSnapshotsLoadingFinished(ISolution solution)
    {
      if (ActiveWorkspace.Value != null)
        return;
        
      var boundSettingsStore = mySettingsStore.BindToContextTransient(ContextRange.ApplicationWide);
      var hlEnabled = boundSettingsStore.GetValue(ourHighlightingEnabledExp);
      if (!hlEnabled)
        return;
      
      var personalSettings = solution.GetComponent<IPersonalSolutionSettingsProvider>();
      // Drops the stale location so it no longer restricts which snapshot is chosen.
      personalSettings.SetValue(ourHighlightingSourceSnapshotLocationExp, string.Empty);
      
      // With no workspaces at all the flag is left on; otherwise highlighting is recorded as off.
      if (myWorkspacesRegistry.Workspaces.Count > 0)
      {
        boundSettingsStore.SetValue(ourHighlightingEnabledExp, false);
      }
    }

    void OnHighlightingEnabledSettingChanged(bool enabled)
    {
      // Turning the setting off disables the active snapshot and clears the active workspace
      // directly.
      if (!enabled)
      {
        if (ActiveWorkspace.Value == null)
          return;

        var activeState = ActiveWorkspace.Value.SnapshotContainer.Value?.GetComponent<ISnapshotHighlightingState>();
        if (activeState != null)
          activeState.HighlightingEnabled.Value = false;
        
        // Cleared explicitly here, not only through the snapshot's WhenTrue termination, so
        // HighlightingEnabled drops even when the workspace has no snapshot container.
        ActiveWorkspace.Value = null;
      }
      else
      {
        if (ActiveWorkspace.Value != null)
          return;
        
        // Turning the setting on enables the snapshot of the generally tracked active workspace;
        // its WhenTrue handler then makes that workspace active here.
        var trackedState = myActiveWorkspaceTracker.ActiveWorkspace.Value?.SnapshotContainer.Value?.GetComponent<ISnapshotHighlightingState>();
        if (trackedState != null)
          trackedState.HighlightingEnabled.Value = true;
      }
    }
    
    /// <summary>
    /// Highest possible value for the base tracker's Priority.
    /// </summary>
    public override int Priority => int.MaxValue;

    public IProperty<bool> HighlightingEnabled { get; }
  }
}
