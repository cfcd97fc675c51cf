/*
 * Builds the Rider frontend toolbar of snapshot filters by overriding the view-model hooks of
 * FiltersPanelBuilder. The constructor calls Build and keeps the result in Data. Each filter
 * becomes a button whose displayed value is bound to reactive providers for the component
 * Lifetime. Clicking an enumerated filter opens a modal popup menu listing an "All" entry and the
 * ordered keys, with a check mark on selected keys and payload and percentage as shortcut text.
 * The toolbar mirrors the observable collection of panel item view models, placed after a Reset
 * button and a separator.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Drawing;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.UI.Controls.JetPopupMenu;
using JetBrains.Application.UI.Controls.JetPopupMenu.Detail;
using JetBrains.Application.UI.Icons.CommonThemedIcons;
using JetBrains.Application.UI.PopupLayout;
using JetBrains.Collections.Viewable;
using JetBrains.Common.Timeline.Framework.Interface.Theming;
using JetBrains.Common.UI.WPF.Theming;
using JetBrains.Common.Util;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Common.Util.Remoting;
using JetBrains.Common.Util.Units;
using JetBrains.Core;
using JetBrains.DataFlow;
using JetBrains.Diagnostics;
using JetBrains.DotTrace.DataStructures.Filters;
using JetBrains.DotTrace.DataStructures.Other;
using JetBrains.DotTrace.DataStructures.Other.Payloads;
using JetBrains.DotTrace.DataStructures.resources.DotTraceCore.ThemedIcons;
using JetBrains.DotTrace.DataStructures.Snapshot;
using JetBrains.DotTrace.Features.Filtration;
using JetBrains.DotTrace.Features.Filtration.InstantiatedFilters;
using JetBrains.DotTrace.Features.Metadata;
using JetBrains.DotTrace.Features.SnapshotComponents.Local.Common.Filters;
using JetBrains.DotTrace.Features.SnapshotSelector.Selectors.DalAdapters;
using JetBrains.DotTrace.Ide.Rider.Helpers;
using JetBrains.IDE.UI;
using JetBrains.IDE.UI.Extensions;
using JetBrains.Lifetimes;
using JetBrains.ReSharper.Host.Features.Services;
using JetBrains.Rider.Model;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.UI.Icons;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.DotTrace.Ide.Rider.SnapshotComponents.Local.Features
{
  [SnapshotComponent]
  public class RiderDotTraceFiltersPanel : FiltersPanelBuilder
  {
    private readonly ClearFiltersModelBuilder myClearFiltersModelBuilder;
    private readonly IconHostBase myIconHost;
    /// <summary>
    /// Sentinel keys compared by reference in the popup handlers, so they cannot match a real
    /// filter key.
    /// </summary>
    private static readonly object ourSeparatorTag = new object();
    private static readonly object ourEtcItemKey = new object();
    /// <summary>
    /// Icon drawn next to selected popup entries; unselected entries get no icon.
    /// </summary>
    private readonly IconId myCheckMarkIcon = DotTraceCoreThemedIcons.Checked.Id;
    private readonly JetPopupMenus myJetPopupMenus;
    /// <summary>
    /// Viewport size given to the popup item filter that also carries the truncation warning item.
    /// </summary>
    private const int POPUP_VIEWPORT_SIZE = 200;

    /// <summary>
    /// Popup key for the "All …" entry. IsSelected is captured once, when the menu is populated,
    /// and Clear empties the model's selection.
    /// </summary>
    private class NoneValueModel
    {
      public string Text { get; }
      public bool IsSelected { get; }
      public Action Clear { get; }

      public NoneValueModel(string text, bool isSelected, Action clear)
      {
        Text = text;
        IsSelected = isSelected;
        Clear = clear;
      }
    }

    public RiderDotTraceFiltersPanel(
      IDataContainer<IRemotablePair<DataPipeLifetime>> lifetimeContainer,
      ClearFiltersModelBuilder clearFiltersModelBuilder,
      IDataContainer<InstantiatedFilters> instantiatedFilters,
      IconHostBase iconHost,
      IMethodPrinter methodPrinter,
      ICacheProviderContainer<IAccessor<IMetadataReaderMerged>> metadataReaderAccessor,
      JetPopupMenus jetPopupMenus,
      IDataContainer<RawPayloadPresenter> payloadPresenters,
      IAnalysisSubjectContainer descriptorContainer,
      IDataContainer<FilterPresentationMode> threadFilterMode)

      : base(lifetimeContainer.Data.Value,
        methodPrinter,
        metadataReaderAccessor,
        payloadPresenters.Data,
        descriptorContainer.AnalysisSubjectGroup,
        instantiatedFilters.Data.IsPerformanceSnapshot,
        threadFilterMode,
        null,
        instantiatedFilters.Data)
    {
      myClearFiltersModelBuilder = clearFiltersModelBuilder;
      myIconHost = iconHost;
      myJetPopupMenus = jetPopupMenus;

      // Built last because the overrides read the fields assigned above.
      Data = (BeControl)Build();
    }

    public BeControl Data { get; }

    protected override object BuildAnalysisSubjectsViewModel(AnalysisSubjectsModel analysisSubjectsModel)
    {
      // A null result means no Events button when there is no analysis subject.
      if (analysisSubjectsModel == null || analysisSubjectsModel.IsEmpty)
        return null;

      var filters = new EnumFilterButton("Events", true);
      // The default subject shows "All" not flagged as applied; any other subject shows its header
      // text flagged as applied.
      analysisSubjectsModel.HeaderProvider
        .Combine(analysisSubjectsModel.IsDefaultAnalysisSubject)
        .Transform((text, isDefault) => isDefault ? new AppliedValue("All", false, true) : new AppliedValue(text, true, true))
        .BindToRd(Lifetime, filters.AppliedValue);
      filters.Tooltip.Value = analysisSubjectsModel.Tooltip;
      filters.OnClick.AdviseNotNull(Lifetime, onClickArgs =>
        myJetPopupMenus.ShowModal(JetPopupMenu.ShowWhen.AfterFrameUpdate, (menuLifetime, menu) =>
        {
          menu.PopupWindowContextSource = new PopupWindowContextSource(_ =>
            new RiderFrontendComponentPopupWindowContext(onClickArgs.ComponentAnchorId));

          // The keys are FilterItem instances, which the DescribeItem handler below casts back.
          menu.ItemKeys.AddRange(analysisSubjectsModel.Items);

          menu.DescribeItem.Advise(menuLifetime, e =>
          {
            var filterItem = (FilterItem)e.Key;
            // The sinks live only as long as the menu, and their current values are read when each
            // item is described.
            var isSelected = filterItem.IsSelected.ToSink(menuLifetime);
            var nameModel = filterItem.NameModel.Name.ToFilterPresentationModel();
            var payloadValue = filterItem.NameModel.FormattedPayload.ToSink(menuLifetime);
            ToPopupItem(e, isSelected.Value, nameModel, payloadValue.Value, null);
          });

          menu.ItemClicked.Advise(menuLifetime, e => ((FilterItem) e).Select());
        })
      );

      return filters;
    }

    protected override object BuildPanelViewModel(ObservableCollection<object> panelItemViewModels)
    {
      var toolbar = BeControls.GetEmptyGrid()
        .InToolbar();

      var clearAllButton = BuildClearAllViewModel();
      toolbar.LeftItems.Add(clearAllButton);
      toolbar.LeftItems.Add((BeControl) BuildSeparator());

      // Offset of the first panel item in LeftItems, after Reset and the separator. Collection
      // indexes are shifted by it: with zeroIndex 2, an item added at NewStartingIndex 3 goes to
      // toolbar index 5.
      var zeroIndex = toolbar.LeftItems.Count;

      panelItemViewModels.CollectionChanged += (sender, args) =>
      {
        switch (args.Action)
        {
          case NotifyCollectionChangedAction.Add:
            var addIndex = zeroIndex + args.NewStartingIndex;
            var countAdd = 0;
            // New items are inserted one after another, keeping their order from the collection.
            foreach (BeControl item in args.NewItems)
            {
              toolbar.LeftItems.Insert(addIndex + countAdd, item);
              countAdd++;
            }
            break;
          case NotifyCollectionChangedAction.Remove:
            var removeIndex = zeroIndex + args.OldStartingIndex;
            var countRemove = 0;
            foreach (BeControl item in args.OldItems)
            {
              toolbar.LeftItems.RemoveAt(removeIndex + countRemove);
              countRemove++;
            }
            break;
          // Replace, Move and Reset changes are not handled and throw with the action name.
          default:
            throw new ArgumentOutOfRangeException(args.Action.ToString());
        }
      };

      // Items present now are added here; later changes reach the toolbar only through the handler
      // above.
      toolbar.AddItems(panelItemViewModels.Select(o => (BeControl) o));

      return toolbar.InBorder(BeShowBorders.Right);
    }

    protected override object BuildToggleFilterViewModel(FilterItem model)
    {
      var toggleButton = new EnumFilterButton(model.NameModel.Name, false);
      // The button shows "On" flagged as applied when selected, and "Off" otherwise.
      model.IsSelected
        .Transform(isSelected => !isSelected ? new AppliedValue("Off", false, true) : new AppliedValue("On", true, true))
        .BindToRd(Lifetime, toggleButton.AppliedValue);
      toggleButton.Tooltip.Value = model.NameModel.Tooltip;
      toggleButton.OnClick.Advise(Lifetime, id => model.Select());

      return toggleButton;
    }

    private FilterButton BuildClearAllViewModel()
    {
      var clearAll = new FilterButton(true);

      clearAll.Icon.Value = myIconHost.Transform(DotTraceCoreThemedIcons.ClearFilters.Id);
      clearAll.Text.Value = "Reset";
      clearAll.Tooltip.Value = "Clear All Filters";
      // The sink keeps the latest clear action, so a click always invokes the current one.
      var clearActionSink = myClearFiltersModelBuilder.ClearAllActionProvider.ToSink(Lifetime);
      clearAll.OnClick.Advise(Lifetime, @void => clearActionSink.Value());
      clearAll.ControlId.Value = "ClearAllFiltersButton";
      // Reset is enabled only while at least one filter is applied.
      myClearFiltersModelBuilder.NumberOfAppliedFilters.Transform(i => i > 0).BindToRd(Lifetime, clearAll.Enabled);

      return clearAll;
    }

    private delegate void PopulateMenu<TKey>(Lifetime lifetime, JetPopupMenu menu, EnumFilterPanelModel<TKey> model);

    /// <summary>
    /// Applied text depends on the selection. With no keys it is initialTextForClearItem, or "All"
    /// if that is null. With one key it is that key's presenter. With several it is the count and
    /// plural header, e.g. 3 keys with plural "Threads" gives "3 Threads". Each branch yields a
    /// provider, hence Flatten.
    /// </summary>
    private BeControl CreateEnumFilterViewModel<TKey>(EnumFilterPanelModel<TKey> model, [CanBeNull] string initialTextForClearItem = null, PopulateMenu<TKey> overridePopulatePopupMenu = null)
    {
      var filters = new EnumFilterButton(model.Header.Text, true);
      model.SelectedKeys.Provider
        .TransformSafe(collection =>
          !collection.IsEmpty()
            ? collection.Count != 1
              ? FilterPresentationModel.TextWithTooltip(string.Format("{0} {1}", collection.Count, model.Header.PluralText))
                .AsDataProvider()
              : model.FilteredValuePresenter(collection.First())
            : DataProviders.Null<FilterPresentationModel>())
        .Flatten()
        .Transform(m => m != null ? new AppliedValue(m.Text, true, true) : new AppliedValue(initialTextForClearItem ?? "All", false, true))
        .BindToRd(Lifetime, filters.AppliedValue);
      filters.Tooltip.Value = model.Header.Tooltip;
      filters.OnClick.AdviseNotNull(Lifetime, onClickArgs =>
        myJetPopupMenus.ShowModal(JetPopupMenu.ShowWhen.AfterFrameUpdate, (menuLifetime, menu) =>
        {
          // The viewport filter and truncation item are attached to the menu's items container for
          // the menu lifetime only.
          var etcItemFilter = FixedSizeViewport.CreateFilter(menuLifetime, POPUP_VIEWPORT_SIZE, CreateEtcItem());
          menu.Document.NotNull("menu.Document").ItemsContainer.Filters.Add(menuLifetime, etcItemFilter);
          menu.PopupWindowContextSource = new PopupWindowContextSource(_ =>
            new RiderFrontendComponentPopupWindowContext(onClickArgs.ComponentAnchorId));

          // Assigning the captured parameter makes later clicks reuse the default
          // PopulatePopupMenu.
          if (overridePopulatePopupMenu == null)
            overridePopulatePopupMenu = PopulatePopupMenu;

          overridePopulatePopupMenu(menuLifetime, menu, model);
        })
      );

      return filters;
    }

    private void PopulatePopupMenu<TKey>(
      Lifetime menuLifetime,
      JetPopupMenu menu,
      EnumFilterPanelModel<TKey> model)
    {
      // When ordered keys are not yet available the menu is left empty, without even the "All"
      // entry.
      var orderedKeys = model.OrderedKeys.ToSink(menuLifetime);
      if (orderedKeys.Value == null)
        return;

      // The "All" entry is checked when no key is selected, and clicking it clears the selection.
      menu.ItemKeys.Add(new NoneValueModel($"All {model.Header.PluralText}", model.SelectedKeys.Count == 0, model.SelectedKeys.Clear));

      menu.ItemKeys.AddRange(orderedKeys.Value);
      menu.DescribeItem.Advise(menuLifetime, e =>
      {
        // Sentinel and NoneValueModel keys are handled before the cast to TKey, which would fail
        // on them.
        if (e.Key == ourSeparatorTag)
        {
          e.Descriptor.Style = MenuItemStyle.Separator;
          return;
        }

        if (e.Key == ourEtcItemKey)
          return;

        var v = e.Key as NoneValueModel;
        if (v != null)
        {
          e.Descriptor.Icon = v.IsSelected ? myCheckMarkIcon : null;
          e.Descriptor.Text = v.Text;
          e.Descriptor.Style = MenuItemStyle.Enabled;
          return;
        }

        // Any remaining key is a real filter key, described from its generated item model.
        ToPopupItem(model, (TKey) e.Key, menuLifetime, e);
      });
      menu.ItemClicked.Advise(menuLifetime, e =>
      {
        if (e == ourEtcItemKey)
          return;

        var nullValue = e as NoneValueModel;
        if (nullValue != null)
          nullValue.Clear();
        else
        {
          // A clicked real key calls SelectOne on the item model generated for it.
          var key = (TKey) e;
          var p = model.ItemModelGenerator(key);
          p.SelectOne();
        }
      });
    }

    private JetPopupMenuItem CreateEtcItem()
    {
      // Bold warning text with a warning icon and the CanExpand style, shown as the popup's
      // truncation item.
      var descriptor = new MenuItemDescriptor(ourEtcItemKey)
        {Text = new RichText("Too many items, list truncated", new TextStyle(System.Drawing.FontStyle.Bold)), Icon = CommonThemedIcons.Warning.Id, Style = MenuItemStyle.Enabled | MenuItemStyle.CanExpand};
      var etcItem = new JetPopupMenuItem(ourEtcItemKey, descriptor);

      return etcItem;
    }

    /// <summary>
    /// Generates the key's item model and reads the current name, payload and percent through
    /// menu-lifetime sinks.
    /// </summary>
    private void ToPopupItem<TKey>(EnumFilterPanelModel<TKey> model, TKey key, Lifetime menuLifetime, DescribeItemEventArgs e)
    {
      var keyModel = model.ItemModelGenerator(key);
      var presentationModel = keyModel.PresentationModel;
      var nameModel = presentationModel.Name.ToSink(menuLifetime);
      var payloadValue = presentationModel.FormattedPayload.ToSink(menuLifetime);
      var percentsValue = presentationModel.Percent.ToSink(menuLifetime);

      ToPopupItem(e, keyModel.IsSelected, nameModel.Value, payloadValue.Value, percentsValue.Value);
    }

    private void ToPopupItem(DescribeItemEventArgs e, bool isSelected, FilterPresentationModel nameModel, string payloadValue, Percents? percentsValue)
    {
      e.Descriptor.Icon = isSelected ? myCheckMarkIcon : null;
      // A null name model shows "Value not available".
      e.Descriptor.Text = nameModel?.ToRichText() ?? "Value not available";
      e.Descriptor.ShortcutText = RichPayload(payloadValue, percentsValue);
      // Entries without a payload get Style None instead of Enabled.
      e.Descriptor.Style = payloadValue != null ? MenuItemStyle.Enabled : MenuItemStyle.None;
    }

    /// <summary>
    /// Composes the shortcut text. If a percent is present it starts with two spaces. Then comes
    /// the payload in the payload foreground colour, then the percent right-aligned to eight
    /// characters in bold with a colour derived from the percentage, followed by "%". Three
    /// trailing spaces are added if anything was written. With neither value the result is empty.
    /// </summary>
    private static RichText RichPayload(string payloadValue, Percents? percents)
    {
      var color = percents.HasValue ? percents.Value.ToDualColor().LightColor.ToGDIColor() : Color.Empty;
      var mergedPayload = new RichText();

      if (percents.HasValue)
      {
        mergedPayload.Append(string.Empty.PadLeft(2));
      }

      if (payloadValue != null)
      {
        mergedPayload.Append(payloadValue, TextStyle.FromForeColor(TimelineThemeColor.PayloadForeground.LightColor.ToGDIColor()));
      }

      if (percents.HasValue)
      {
        mergedPayload.Append(percents.ToString().PadLeft(8), new TextStyle(System.Drawing.FontStyle.Bold, color))
          .Append("%");
      }

      if (!mergedPayload.IsEmpty)
      {
        mergedPayload.Append(string.Empty.PadRight(3));
      }

      return mergedPayload;
    }

    /// <summary>
    /// int.MaxValue asks for no top-elements cutoff; in this panel, truncation comes from the popup
    /// viewport.
    /// </summary>
    protected override int EnumFilterTopElementsCount(ExpanderKey filterExpanderKey) => int.MaxValue;

    protected override object BuildEnumFilterViewModel<TKey>(ExpanderKey expanderKey, EnumFilterPanelModel<TKey> model)
    {
      return CreateEnumFilterViewModel(model);
    }

    protected override object BuildCallTreeFilterViewModel(ButtonWithIconModel model)
    {
      // When applied, the content text is shown, or empty text if the content is null. Otherwise
      // "All" is shown with both flags false. Clicking clears the call-tree filter instead of
      // opening a menu.
      var header = ExpanderKeyCustomization.Header(ExpanderKeys.CallTree);
      var filters = new EnumFilterButton(header, false);
      model.IsApplied
        .Combine(model.Content)
        .Transform((isApplied, text) => isApplied ? new AppliedValue(text?.ToString() ?? "", true, true) : new AppliedValue("All", false, false))
        .BindToRd(Lifetime, filters.AppliedValue);
      model.Tooltip
        .TransformSafe(t => t.ToString())
        .BindToRd(Lifetime, filters.Tooltip);
      filters.OnClick.Advise(Lifetime, id => model.Clear());

      return filters;
    }

    protected override object BuildSeparator()
    {
      return new BeSeparator();
    }

    /// <summary>
    /// Yes/no filters reuse the enumerated button and popup with bool keys.
    /// </summary>
    protected override object BuildYesNoFilterViewModel(EnumFilterPanelModel<bool> model)
    {
      return CreateEnumFilterViewModel(model);
    }
  }
}
