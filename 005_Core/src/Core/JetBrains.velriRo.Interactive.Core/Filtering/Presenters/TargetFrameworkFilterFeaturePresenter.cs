/*
 * Keeps a target-framework filter for the coverage tree in step with three parties: the
 * configurator that applies exclusions, the snapshot presentation state that persists them, and
 * bindable properties and collections for the UI. AllItems mirrors the configurator's framework
 * list. SelectedItems holds the included frameworks, where an empty selection means no filter.
 * Element actioners route every add or remove on either collection to a handler. Each handler
 * pushes the change to the configurator, refreshes the UI properties and saves the excluded set.
 * Settings are restored once, on the first non-null framework list.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.UI.BindableLinq.Collections;
using JetBrains.Application.UI.BindableLinq.Dependencies.Instances;
using JetBrains.Application.UI.BindableLinq.Interfaces;
using JetBrains.Application.UI.UIAutomation;
using JetBrains.DataFlow;
using JetBrains.velriRo.Interactive.Core.Filtering.Presenters.Interface;
using JetBrains.velriRo.Interactive.Core.PresentationState.Model.Interface;
using JetBrains.velriRo.Interactive.Core.SnapshotCore.WorkspacePresentation;
using JetBrains.velriRo.Shared.Tasks;
using JetBrains.velriRo.Shared.Utils;
using JetBrains.velriRo.Workspace.Contract.Filtering.TargetFrameworkFilter;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Dotnet.TargetFrameworkIds;

namespace JetBrains.velriRo.Interactive.Core.Filtering.Presenters
{
  [SnapshotPresentationComponent]
  public class TargetFrameworkFilterFeaturePresenter : AAutomation, ITargetFrameworkFilterFeaturePresenter, IDisposable
  {
    /// <summary>
    /// Subscription that sends SelectedItems changes to OnSelectedItemAdded and
    /// OnSelectedItemsRemoved; it is released in Dispose.
    /// </summary>
    private readonly IDisposable mySelectedItemsActioner;
    /// <summary>
    /// Subscription that sends AllItems changes to OnAllItemsAdded and OnAllItemsRemoved.
    /// </summary>
    private readonly IDisposable myAllItemsActioner;
    private readonly ISnapshotPresentationState mySnapshotPresentationState;
    private readonly ITargetFrameworkFilterConfigurator myTargetFrameworkFilterConfigurator;
    private readonly ILogger myLogger;

    public TargetFrameworkFilterFeaturePresenter(
      Lifetime lifetime,
      [NotNull] ITargetFrameworkFilterConfigurator targetFrameworkFilterConfigurator,
      [NotNull] ISnapshotPresentationState snapshotPresentationState,
      [NotNull] ILogger logger)
    {
      mySnapshotPresentationState = snapshotPresentationState.ThrowIfNull(nameof (snapshotPresentationState));
      myTargetFrameworkFilterConfigurator = targetFrameworkFilterConfigurator.ThrowIfNull(nameof (targetFrameworkFilterConfigurator));
      myLogger = logger.ThrowIfNull(nameof (logger));

      Text = new JetBrains.DataFlow.Property<string>(lifetime, $"{nameof(TargetFrameworkFilterFeaturePresenter)}:{nameof(Text)}", string.Empty);
      Description = new JetBrains.DataFlow.Property<string>(lifetime, $"{nameof(TargetFrameworkFilterFeaturePresenter)}:{nameof(Description)}", string.Empty);
      Visible = new JetBrains.DataFlow.Property<bool>(lifetime, $"{nameof(TargetFrameworkFilterFeaturePresenter)}:{nameof(Visible)}", false);
      AreAllSelected = new JetBrains.DataFlow.Property<bool>(lifetime, $"{nameof(TargetFrameworkFilterFeaturePresenter)}:{nameof(AreAllSelected)}", false);
      AllItems = new BindableCollection<TargetFrameworkId>();
      myAllItemsActioner = ElementActioner<TargetFrameworkId>.Create((IBindableView<TargetFrameworkId>)AllItems, OnAllItemsAdded, OnAllItemsRemoved);
      SelectedItems = new BindableCollection<TargetFrameworkId>();
      mySelectedItemsActioner = ElementActioner<TargetFrameworkId>.Create((IBindableView<TargetFrameworkId>)SelectedItems, OnSelectedItemAdded, OnSelectedItemsRemoved);

      // The closure captures this local, so only the first framework list triggers
      // RestoreSettings. Later lists only sync AllItems and refresh the properties.
      var settingsRestored = false;
      myTargetFrameworkFilterConfigurator.AllTargetFrameworks.ForEachValue_NotNull(lifetime, (_, frameworks) =>
      {
        // AllItems is filled before RestoreSettings runs, because the restore intersects the
        // stored exclusions with AllItems.
        UpdateAllItems(frameworks);
        if (!settingsRestored)
        {
          settingsRestored = true;
          RestoreSettings();
        }

        UpdateCommonProperties();
      });
    }

    public JetBrains.DataFlow.IProperty<string> Text { get; }
    public JetBrains.DataFlow.IProperty<string> Description { get; }
    public JetBrains.DataFlow.IProperty<bool> Visible { get; }
    public JetBrains.DataFlow.IProperty<bool> AreAllSelected { get; }
    public IBindableCollection<TargetFrameworkId> AllItems { get; }
    /// <summary>
    /// Empty means every framework is included; a non-empty set names the included ones.
    /// </summary>
    public IBindableCollection<TargetFrameworkId> SelectedItems { get; }


    /// <summary>
    /// Stored values are excluded frameworks, and frameworks not in AllItems are ignored. Excluding
    /// none or all of them is treated as no filter. Example: AllItems {A,B,C} with stored {C} gives
    /// Reset([C]) and SelectedItems {A,B}. Stored {A,B,C} gives Reset([]) and an empty selection.
    /// </summary>
    private void RestoreSettings()
    {
      var restoredSelection = mySnapshotPresentationState.ExcludedTargetFrameworks.Value.Intersect(AllItems).ToArray();
      if (restoredSelection.IsEmpty() || restoredSelection.Length == AllItems.Count)
      {
        myTargetFrameworkFilterConfigurator.Reset(EmptyArray<TargetFrameworkId>.Instance).LogOnFaulted(myLogger);
        SelectedItems.Reset(EmptyArray<TargetFrameworkId>.Instance);
      }
      else
      {
        myTargetFrameworkFilterConfigurator.Reset(restoredSelection).LogOnFaulted(myLogger);
        SelectedItems.Reset(AllItems.Except(restoredSelection));
      }
    }

    /// <summary>
    /// Persists the complement of the selection, or an empty array when nothing is selected. The
    /// two arrays are compared as sets, so an equal set is not written again. Example: old [C] and
    /// new [C] returns early.
    /// </summary>
    private void SaveSettings()
    {
      var oldRef = mySnapshotPresentationState.ExcludedTargetFrameworks.Value;
      var newRef = SelectedItems.Count == 0
        ? EmptyArray<TargetFrameworkId>.Instance
        : AllItems.Except(SelectedItems).ToArray();
      var addMore = newRef.Except(oldRef).Any();
      var removeMore = oldRef.Except(newRef).Any();
      if (!(addMore || removeMore))
        return;
      mySnapshotPresentationState.ExcludedTargetFrameworks.SetValue(newRef);
    }

    public void Dispose()
    {
      AllItems.Dispose();
      SelectedItems.Dispose();
      myAllItemsActioner.Dispose();
      mySelectedItemsActioner.Dispose();
    }

    /// <summary>
    /// When a filter is active, a newly appearing framework joins the selection and so stays
    /// included. Adding it reaches OnSelectedItemAdded, which includes it in the configurator. With
    /// an empty selection nothing is needed, because empty already means all.
    /// </summary>
    private void OnAllItemsAdded(TargetFrameworkId framework)
    {
      if (SelectedItems.Count > 0 && !SelectedItems.Contains(framework))
        SelectedItems.Add(framework);

      UpdateCommonProperties();
    }

    /// <summary>
    /// Dropping a vanished framework from the selection goes through OnSelectedItemsRemoved. If the
    /// selection becomes empty, that handler resets the filter to no exclusions.
    /// </summary>
    private void OnAllItemsRemoved(TargetFrameworkId framework)
    {
      if (SelectedItems.Contains(framework))
        SelectedItems.Remove(framework);

      UpdateCommonProperties();
    }

    /// <summary>
    /// With a count of 1, the selection has just left the empty "all" state, so the whole exclusion
    /// set is rebuilt. Example: AllItems {A,B,C} and selecting B calls Reset([A,C]). Larger
    /// selections only include the one added framework.
    /// </summary>
    private void OnSelectedItemAdded(TargetFrameworkId framework)
    {
      if (SelectedItems.Count == 1)
      {
        myTargetFrameworkFilterConfigurator.Reset(AllItems.Except(SelectedItems)).LogOnFaulted(myLogger);
      }
      else
      {
        myTargetFrameworkFilterConfigurator.IncludeTargetFramework(framework).LogOnFaulted(myLogger);
      }

      UpdateCommonProperties();

      SaveSettings();
    }

    /// <summary>
    /// An empty selection means all frameworks, so the filter is reset to no exclusions instead of
    /// excluding the last removed framework.
    /// </summary>
    private void OnSelectedItemsRemoved(TargetFrameworkId framework)
    {
      if (SelectedItems.Count == 0)
      {
        myTargetFrameworkFilterConfigurator.Reset(EmptyArray<TargetFrameworkId>.Instance).LogOnFaulted(myLogger);
      }
      else
      {
        myTargetFrameworkFilterConfigurator.ExcludeTargetFramework(framework).LogOnFaulted(myLogger);
      }

      UpdateCommonProperties();
      
      SaveSettings();
    }

    /// <summary>
    /// Applies only the difference instead of replacing the collection, so the add and remove
    /// handlers fire just for frameworks that really appeared or vanished.
    /// </summary>
    private void UpdateAllItems(TargetFrameworkId[] allTargetFrameworks)
    {
      var missedToAdd = allTargetFrameworks.Except(AllItems).ToArray();
      if (missedToAdd.Any())
        AllItems.AddRange(missedToAdd);

      var missedToRemove = AllItems.Except(allTargetFrameworks).ToArray();
      if (missedToRemove.Any())
        AllItems.RemoveRange(missedToRemove);
    }

    private void UpdateCommonProperties()
    {
      // Hidden first, so the control stays hidden while no frameworks are known.
      Visible.Value = false;
      if (!IsReady())
        return;

      // Shown only when there are at least two frameworks to choose between.
      Visible.Value = HasDifferentItems();
      Text.Value = GetTitle();
      Description.Value = "Filter Coverage Tree by Target Framework";
      // True for both encodings of "everything": an empty selection or a full one.
      AreAllSelected.Value = SelectedItems.Count == 0 || AllItems.Count == SelectedItems.Count;
    }

    private bool IsReady()
    {
      return AllItems.Count != 0;
    }

    private bool HasDifferentItems()
    {
      return AllItems.Count > 1;
    }

    /// <summary>
    /// Example: selecting 2 of 3 frameworks gives "Multiple Target Frameworks (2)". Selecting 1
    /// gives that framework's short name, and selecting 0 or all 3 gives "All Target Frameworks".
    /// </summary>
    private string GetTitle()
    {
      if (AllItems.Count == SelectedItems.Count || SelectedItems.IsEmpty())
        return "All Target Frameworks";

      if (SelectedItems.Count == 1)
        return TargetFrameworkPresentableNameProvider.GetShortName(SelectedItems.First());

      return string.Format("Multiple Target Frameworks ({0})", (object)SelectedItems.Count);
    }
  }
}
