/*
 * Builds the Top Methods panel of a snapshot view as Be controls. The panel holds a toolbar with a
 * search box, a follow-selection toggle, a hide-system toggle and a sort switch, then a header,
 * then a list of method rows. The constructor binds model values to these controls and then
 * subscribes to the model's methods list. Each new list clears the id map, registers a data rule
 * provider under the panel id and refills the list with at most 100 items. Rows are built lazily
 * by a callback that maps each item to an id, binds double-click navigation and lays out its
 * payload columns in the current sort order.
 */
namespace JetBrains.DotTrace.Ide.Rider.SnapshotComponents.Local.Features
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using Annotations;
  using Application.UI.ActionsRevised.Loader;
  using JetBrains.Common.Ide.Core.BeControlsEx;
  using JetBrains.Common.Timeline.Framework.Interface.Theming;
  using JetBrains.Common.UI.WPF.Theming;
  using CallTree;
  using DataFlow;
  using DotTrace.DataStructures.Other;
  using DotTrace.DataStructures.Snapshot;
  using DotTrace.DataStructures.resources;
  using DotTrace.DataStructures.resources.DotTraceCore.ThemedIcons;
  using DotTrace.Features.Actions.TopMethods;
  using DotTrace.Features.SnapshotComponents.Local.Common.CallTree;
  using DotTrace.Ide.Rider.Helpers;
  using DotTrace.Ide.Rider.Settings;
  using JetBrains.Common.Util.DataPipes;
  using DataStructures.Navigation;
  using DotTrace.Features.TopMethods;
  using DotTrace.Features.Util;
  using IDE.UI;
  using IDE.UI.Extensions;
  using IDE.UI.Extensions.Properties;
  using Lifetimes;
  using ReSharper.Host.Features.Actions;
  using JetBrains.Diagnostics;
  using JetBrains.Rider.Model;
  using JetBrains.Rider.Model.UIAutomation;
  using JetBrains.Util;
  using UI.RichText;
  using JetBrains.Util.Logging;
  using BeContainerExtensions = IDE.UI.Extensions.BeContainerExtensions;
  using BeLayouterExtensions = IDE.UI.Extensions.BeLayouterExtensions;
  using BeTreeGridExtensions = IDE.UI.Extensions.BeTreeGridExtensions;

  /// <summary>
  /// Panel component whose whole control tree is exposed through Data once the constructor
  /// finishes; the id map is shared between the row callback, which fills it, and the data rule
  /// provider, which reads it.
  /// </summary>
  [SnapshotComponent]
  public class RiderDotTraceTopMethods
  { 
    /// <summary>
    /// Used only for trace-level messages about row creation and list updates.
    /// </summary>
    private static readonly ILogger ourLogger = Logger.GetLogger<RiderDotTraceTopMethods>();
    public const string BeControlId = "DotTraceTopMethods";
    /// <summary>
    /// Only this many leading items of each methods list are added to the view; the rest are
    /// dropped.
    /// </summary>
    private const int MaxShowingTopMethodsCount = 100;

    // For TopMethodsContextMenu
    private readonly IdMap<MethodsListItemModel> myIdMap = new IdMap<MethodsListItemModel>();

    /// <summary>
    /// Root grid holding the settings row, header and method list; assigned as the last step of the
    /// constructor.
    /// </summary>
    [NotNull]
    public BeGrid Data { get; }

    public RiderDotTraceTopMethods(Lifetime lifetime, SnapshotDataRulesProvider snapshotDataRulesProvider,
      ITopMethodsModel topMethodsModel, INavigateToCode toCodeNavigation, IActionDefs actionDefs, IconHostBase iconHost,
      RiderActionGroupHost actionHost, CallTreePanelModel callTreePanelModel,
      IRiderViewSettingsProvider viewSettings)
    {
      var result = BeControls.GetEmptyGrid();
      // Marks the model active as soon as the panel is built.
      topMethodsModel.IsActive.Value = true;

      // Create settings panel
      var settingsToolbar = BeControls.GetEmptyGrid().InToolbar();

      var followSelectionButton = BeControls.GetToggleButton(BeControls.GetIcon(DotTraceCoreThemedIcons.Linked.Id, iconHost), lifetime, 
        UIResources.FollowSelectionButtonTooltip);
      // The follow-selection toggle is enabled only while the flame graph is not shown, because it
      // binds to the inverted ShowFlameGraph setting.
      FlowIntoRd.BindToRd(viewSettings.ShowFlameGraph.Invert(), lifetime, followSelectionButton.Enabled);
      // Checked state and FollowCallTree stay in sync both ways, so either side can change it.
      FlowIntoRd.BindTwoWayRd(topMethodsModel.FollowCallTree, lifetime, followSelectionButton.IsChecked);
      settingsToolbar.LeftItems.Add(followSelectionButton);

      var hideSystemFunctionsButton = HideSystemFunctionsProperty(lifetime, topMethodsModel).GetBeIconToggleButton(
        lifetime, BeControls.GetIcon(DotTraceCoreThemedIcons.NoSystemCode.Id, iconHost));
      hideSystemFunctionsButton.Tooltip.Value = UIResources.HideSystemFunctionsButtonTooltip;
      settingsToolbar.AddItem(hideSystemFunctionsButton);
      settingsToolbar.AddItem(new BeSeparator(GridOrientation.Vertical));

      // Two-way copy of SortByTotal whose current value is read each time a row is built to decide
      // which payload is bold and shown first.
      var sortByTotalTime = topMethodsModel.SortByTotal.ToPropertyTwoWay(lifetime, "SortByTotalPayloadProperty");
      settingsToolbar.AddItem(TopMethodsSorterSwitch(lifetime, topMethodsModel)); // sorter

      var searchBox = CreateSearchBox(lifetime, topMethodsModel);
      // The search box takes the remaining width and the toolbar only the width of its content,
      // both in one horizontal row.
      var settings = BeControls.GetEmptyGrid(GridOrientation.Horizontal).AddElement(searchBox,
        BeSizingType.Fill, BeAlignment.Center).AddElement(settingsToolbar, BeSizingType.Content, BeAlignment.Center);
      result.AddElement(settings, BeSizingType.Fill, BeAlignment.Center);

      // Header
      var header = CommonParts.TableHeader(lifetime, topMethodsModel.RootMethodName, DataProviders.False,
        "Top Methods");
      // The header shows the model's root method name and uses a constant false provider for its
      // second flag.
      result.AddElement(header, BeSizingType.Fill, BeAlignment.Center);

      // List events are keyed by the panel id and are the single source of rows; the subscription
      // below clears and refills them.
      var listEvents = new ListEvents<MethodsListItemModel>(lifetime, BeControlId);
      var treeGrid = listEvents.GetBeList(lifetime,
        new PresentListLine<MethodsListItemModel>((nodeLifetime, modelNode, listProps) =>
        {
          // Trace() returns null when tracing is off, so the message string is built only when it
          // will be logged.
          ourLogger.Trace()?.Log($"CreateNode {PrintNode(modelNode)}");
          // The id is tied to the node lifetime, so it lives as long as the row that uses it.
          var nodeId = myIdMap.AddNode(nodeLifetime, modelNode);
          BindDoubleClick(nodeLifetime, listProps.Signal, modelNode, toCodeNavigation);

          // Sort mode is read once here; an existing row keeps its layout until it is created
          // again.
          var nodeControl = BuildNodeGrid(modelNode, sortByTotalTime.Value);

          // Setting the row id lets the context menu action find the item through the id map.
          listProps.Id.Value = nodeId;
          return new List<BeControl> { nodeControl };
        }
      ), new TreeConfiguration(
        selection: BeTreeSelection.Single).WithContextMenu(
          actionHost, actionDefs.GetActionId<TopMethodsContextMenu>()));
      // Placeholder shown before the model reports any text; the binding below uses the same text
      // whenever NoItemsText is null.
      treeGrid.EmptyText.Value = new BeEmptyText(BeCreationExtensions.ToModelRichText("Loading..."), null, null, null);
      FlowIntoRd.BindToRd(topMethodsModel.NoItemsText, lifetime, treeGrid.EmptyText,
        (lt, s) => new BeEmptyText((s ?? "Loading...").ToModelRichText(), null, null, null));


      // Null when the call tree panel has no progress source; the spinner then uses a constant
      // false in its place.
      var progressModel = callTreePanelModel.ProgressSource?.CreateProgressModel();

      // The indefinite progress indicator shows while either the top methods model or the call
      // tree progress is deferred in progress.
      result.AddElement(treeGrid.WithIndefiniteProgress(lifetime,
          BoolEx.Or(topMethodsModel.ProgressModel.DeferredInProgress, progressModel?.DeferredInProgress ?? DataProviders.False)),
        BeSizingType.Content, BeAlignment.Center);
      
      // Runs for every new methods list model with a lifetime scoped to that model.
      topMethodsModel.MethodsListModel.SubscribeWithLifetimeSafe(lifetime,
        (modelLifetime, model) =>
        {
          // Old ids are dropped before the new list is added, so an id from a previous list is not
          // resolved against the new one.
          myIdMap.Clear();
          ourLogger.Trace("MethodsListModel updated");
          var contextCalculator =
            new CurrentTopMethodsDataRuleProvider(topMethodsModel, myIdMap);
          // The data rule provider is registered for the model lifetime under the panel id and
          // answers with rules computed from the model and the id map.
          snapshotDataRulesProvider.RegisterDataRuleProvider(modelLifetime, BeControlId,
            s => contextCalculator.GetDataRules(s));

          listEvents.Clear();
          // Only the first MaxShowingTopMethodsCount items are shown, in the order the model gives
          // them.
          listEvents.AddRange(model.Items.Take(MaxShowingTopMethodsCount));
        });

      Data = result;
    }

    /// <summary>
    /// Builds a button whose text names the active sort and its alternative. Clicking flips
    /// SortByTotal. The text is rebuilt whenever sort, hover, list model or hide-system state
    /// changes. For example, with sort by total, system functions not hidden and no hover, the
    /// parts read bold "Total", "↓", " / ", "Own" and then " time" when the list model is null.
    /// </summary>
    private static BeButton TopMethodsSorterSwitch(Lifetime lifetime, ITopMethodsModel topMethodsModel)
    {
      var richText = new RichText().GetBeRichText();
      // XOR with true toggles the sort flag on every click.
      var button = BeControls.GetButton(richText, lifetime, () => topMethodsModel.SortByTotal.Value ^= true);
      var isMouseOverBool = button.IsMouseOver.ToDataProvider(lifetime);
      var combine = topMethodsModel.SortByTotal.Combine(isMouseOverBool, topMethodsModel.MethodsListModel,
        topMethodsModel.HideSystemFunctionsButtonState,
        (sortByTotal, isMouseOver, methodsListModel, hideSystemFunctions) =>
        {
          // When system functions are hidden, the own column label becomes "Own+System".
          var bottomFromHitCountTitle = Pair.Of("Own" + (hideSystemFunctions ? "+System" : ""),
            TimelineThemeColor.OwnPayloadForeground.ToDualColor());
          var secondFromTimeTitle = Pair.Of("Total", TimelineThemeColor.PayloadForeground.ToDualColor());

          var modelParts = new List<RichStringModel>();

          // The selected sort title comes first in bold and the other title second in regular
          // weight.
          var topSelectedFromHitCountTitle = sortByTotal ? secondFromTimeTitle : bottomFromHitCountTitle;
          var bottomSelectedFromTimeTitle = sortByTotal ? bottomFromHitCountTitle : secondFromTimeTitle;

          modelParts.Add(new RichStringModel(topSelectedFromHitCountTitle.First,
            topSelectedFromHitCountTitle.Second, null, null, EffectStyle.None, FontStyle.Bold));

          // On hover the arrow and slash are replaced by a swap sign, so the text shows what a
          // click will do.
          if (isMouseOver)
          {
            modelParts.Add(new RichStringModel(" ⇄ ", null, null, null, EffectStyle.None, FontStyle.Regular));
          }
          else
          {
            modelParts.Add(new RichStringModel("↓", null, null, null, EffectStyle.None, FontStyle.Bold));
            modelParts.Add(new RichStringModel(" / ", null, null, null, EffectStyle.None, FontStyle.Regular));
          }

          modelParts.Add(new RichStringModel(bottomSelectedFromTimeTitle.First,
            bottomSelectedFromTimeTitle.Second, null, null, EffectStyle.None, FontStyle.Regular));
          // The payload unit comes from the current list model and falls back to "time" while
          // there is no model.
          modelParts.Add(new RichStringModel(" " + (methodsListModel?.PayloadTypeText ?? "time"),
            null, null, null, EffectStyle.None, FontStyle.Regular));

          return new RichTextModel(modelParts);
        });
      FlowIntoRd.BindToRd(combine, lifetime, richText.Text);

      return button;
    }
    
    private static Property<bool> HideSystemFunctionsProperty(Lifetime lifetime,
      ITopMethodsModel topMethodsModel)
    {
      return TwoWayModelProperty(lifetime, "ShowSystemFunctions", topMethodsModel.HideSystemFunctionsButtonState,
        topMethodsModel.HideSystemFunctionsButtonCallback);
    }
    
    /// <summary>
    /// Creates a property that mirrors the provider and forwards every change carrying a new value
    /// to onChange. The callback is skipped when a change has no new value.
    /// </summary>
    private static Property<T> TwoWayModelProperty<T>(Lifetime lifetime, string id,  IDataProvider<T> provider, Action<T> onChange)
    {
      var property = new Property<T>(lifetime, id);
      provider.FlowIntoProperty(lifetime, property);
      property.Change.Advise_NoAcknowledgement(lifetime, args =>
      {
        if (args.HasNew)
        {
          onChange(args.New);
        }
      });
      return property;
    }

    private static BeSearchBox CreateSearchBox(Lifetime lifetime, ITopMethodsModel topMethodsModel)
    {
      var result = new BeSearchBox();
      // A null search string becomes an empty search box.
      result.Text.Value = topMethodsModel.Search.Value ?? string.Empty;
      // Each edit of the box is written straight back to the model's search value.
      result.Text.Advise(lifetime, s => topMethodsModel.Search.Value = s);
      return result;
    }


    private void BindDoubleClick(Lifetime nodeLifetime, SimpleSignal doubleClick, MethodsListItemModel modelNode,
      INavigateToCode toCodeNavigation)
    {
      // Navigation runs only for methods the navigator reports it can open; other double-clicks do
      // nothing.
      doubleClick.Advise(nodeLifetime, () =>
      {
        if (toCodeNavigation.CanNavigate(modelNode.Fuid))
        {
          toCodeNavigation.Navigate(modelNode.Fuid, false);
        }
      });
    }

    [NotNull]
    private BeControl BuildNodeGrid([NotNull] MethodsListItemModel modelNode, bool sortedByTotal)
    {
      // Names use the empty theme color unless the method is a system one, which takes the system
      // frame color.
      AbstractColor nameForegroundDualColor = new ThemeColorId(ColorId.Empty);
      if (modelNode.IsSystem)
      {
        nameForegroundDualColor = TimelineThemeColor.SystemFrameForeground.ToDualColor();
      }
      
      var effectStyle = EffectStyle.None; // default
      var grid = BeControls.GetAutoGrid(GridOrientation.Horizontal);

      var fullLabel = new RichTextModel(new List<RichStringModel>());

      // The percent text is padded with two spaces on each side and colored by a color derived
      // from the percent value.
      var percent = modelNode.Percents;
      var percentForeground = ColorsConverter.ToDualColor(percent);
      var percents = new RichStringModel($"  {percent} %  ", percentForeground, null, null, effectStyle, FontStyle.Bold);
      fullLabel.Parts.Add(percents);


      var namePair = modelNode.NamePair;
      RiderConverters.AppendFormattedText(fullLabel.Parts, namePair.ShortName, nameForegroundDualColor, effectStyle);

      fullLabel.Parts.Add(new RichStringModel(" • ", nameForegroundDualColor, null, null, effectStyle, FontStyle.Regular));

      var tooltip = namePair.Tooltip?.ToString();
      var text = fullLabel.GetBeRichText(null, false, tooltip);
      grid.AddElement(text, BeSizingType.Fill, BeAlignment.Center);

      // The payload matching the sort goes first in bold. The separator is added only when the
      // second payload exists, because each print helper returns without adding anything for a
      // null value.
      if (sortedByTotal)
      {
        PrintTotalPayload(grid, modelNode, true, effectStyle);
        if (modelNode.OwnPayloadFormatted != null)
        {
          grid.AddElement(new RichStringModel(" / ", nameForegroundDualColor, null, null, effectStyle, FontStyle.Regular).GetBeRichText(), BeSizingType.Fill, BeAlignment.Center);
        }

        PrintOwnPayload(grid, modelNode, false, effectStyle);
      }
      else
      {
        PrintOwnPayload(grid, modelNode, true, effectStyle);
        if (modelNode.TotalPayloadFormatted != null)
        {
          grid.AddElement(new RichStringModel(" / ", nameForegroundDualColor, null, null, effectStyle, FontStyle.Regular).GetBeRichText(), BeSizingType.Fill, BeAlignment.Center);
        }

        PrintTotalPayload(grid, modelNode, false, effectStyle);

      }

      // The full name is added as a separate element after the payloads, preceded by its own
      // bullet and sharing the short name's tooltip.
      if (namePair.HasFullName)
      {
        var nameLabel = new RichTextModel(new List<RichStringModel>());
        nameLabel.Parts.Add(new RichStringModel(" • ", nameForegroundDualColor, null, null, effectStyle, FontStyle.Regular));
        RiderConverters.AppendFormattedText(nameLabel.Parts, namePair.FullName, nameForegroundDualColor, effectStyle);
        var nameRichText = nameLabel.GetBeRichText(null, false, tooltip);
        grid.AddElement(nameRichText, BeSizingType.Fill, BeAlignment.Center);
      }

      return grid;
    }

    private static void PrintTotalPayload(BeGrid grid, MethodsListItemModel modelNode,
      bool isBold, EffectStyle globalEffectStyle)
    {
      // A method without a formatted total payload gets no total column at all.
      if (modelNode.TotalPayloadFormatted == null)
      {
        return;
      }
      var label = new RichTextModel(new List<RichStringModel>());
      PrintPayload(label, modelNode.TotalPayloadFormatted, TimelineThemeColor.PayloadForeground, isBold, globalEffectStyle);
      grid.AddElement(label.GetBeRichText(null, false, modelNode.TotalPayloadTooltip), BeSizingType.Fill, BeAlignment.Center);
    }

    private static void PrintOwnPayload(BeGrid grid, MethodsListItemModel modelNode,
      bool isBold, EffectStyle globalEffectStyle)
    {
      // A method without a formatted own payload gets no own column at all.
      if (modelNode.OwnPayloadFormatted == null)
      {
        return;
      }

      var label = new RichTextModel(new List<RichStringModel>());
      PrintPayload(label, modelNode.OwnPayloadFormatted, TimelineThemeColor.OwnPayloadForeground, isBold,
        globalEffectStyle);
      grid.AddElement(label.GetBeRichText(null, false, modelNode.OwnPayloadTooltip), BeSizingType.Fill,
        BeAlignment.Center);
    }

    private static void PrintPayload(RichTextModel richText, string formattedPayload,
      DualThemeColor payloadForeground, bool isBold, EffectStyle globalEffectStyle)
    {
      // Bold marks the payload that matches the current sort order.
      var fontStyle = isBold ? FontStyle.Bold : FontStyle.Regular;
      var ownPayloadPart = new RichStringModel(formattedPayload,
        payloadForeground.ToDualColor(), null, null,
        globalEffectStyle, fontStyle);
      
      richText.Parts.Add(ownPayloadPart);
    }

    /// <summary>
    /// Null-safe text for trace messages, giving "null" instead of throwing for a missing node.
    /// </summary>
    private static string PrintNode(MethodsListItemModel node)
    {
      if (node != null)
      {
        return $"{node.NamePair}, fuid: {node.Fuid}";
      }

      return "null";
    }
  }
}
