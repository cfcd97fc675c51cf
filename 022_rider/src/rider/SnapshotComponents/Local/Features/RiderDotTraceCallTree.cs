/*
 * Builds the Rider front-end control for a dotTrace call tree. The control is a vertical grid
 * holding a toolbar, a table header and a lazily filled tree bound to the current ICallTree. When
 * the call tree changes, both node maps are cleared and the new tree's structure provider drives
 * the rows. Each view node made for a model node is registered in the maps for that row's
 * lifetime, so provider update events and model selection can find it. View-side expand, select,
 * fold and double-click changes are pushed to the model, while model structure updates come back
 * through UpdateNode and patch the children list.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.UI.ActionsRevised;
using JetBrains.Application.UI.ActionsRevised.Loader;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.ActionsRevised.Resolve.Text;
using JetBrains.Application.UI.ActionsRevised.Updater;
using JetBrains.Application.UI.PopupLayout;
using JetBrains.Application.UI.Resources.ImageRetrievers;
using JetBrains.Common.Ide.Core.BeControlsEx.BeMenuEx;
using JetBrains.Common.Timeline.Framework.Interface.Theming;
using JetBrains.Common.UI.BindableMenu;
using JetBrains.Common.Util;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Common.Util.RemotableTree;
using JetBrains.Common.Util.TreeStructure;
using JetBrains.DataFlow;
using JetBrains.DotTrace.Common.Timeline.Framework.ColorModel;
using JetBrains.DotTrace.DataStructures;
using JetBrains.DotTrace.DataStructures.CallTree.Backend;
using JetBrains.DotTrace.DataStructures.Navigation;
using JetBrains.DotTrace.DataStructures.Snapshot;
using JetBrains.DotTrace.DataStructures.resources.CallTree;
using JetBrains.DotTrace.DataStructures.resources.CallTree.ThemedIcons;
using JetBrains.DotTrace.Features;
using JetBrains.DotTrace.Features.SnapshotComponents.Local.Common.CallTree;
using JetBrains.DotTrace.Features.Util;
using JetBrains.DotTrace.Ide.Rider.CallTree;
using JetBrains.DotTrace.Ide.Rider.Helpers;
using JetBrains.DotTrace.Ide.Rider.ShellComponents;
using JetBrains.IDE.UI;
using JetBrains.IDE.UI.Extensions;
using JetBrains.IDE.UI.Extensions.Properties;
using JetBrains.Lifetimes;
using JetBrains.Rider.Model;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.ReSharper.Host.Features.Actions;
using JetBrains.Diagnostics;
using JetBrains.DotTrace.DataStructures.resources;
using JetBrains.DotTrace.Ide.Rider.Settings;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.DotTrace.Ide.Rider.SnapshotComponents.Local.Features
{
    /// <summary>
    /// All wiring happens in the constructor and is bound to the lifetime passed in; Data exposes
    /// the finished control.
    /// </summary>
    [SnapshotComponent]
    public class RiderDotTraceCallTree
    {
        private static readonly ILogger ourLogger = Logger.GetLogger<RiderDotTraceCallTree>();
        /// <summary>
        /// Maps each live model node to its view node; filled and emptied by the bracket in
        /// PutNodeInMap. The update handler reads it with the indexer, so an update is only handled
        /// for a parent whose row currently exists.
        /// </summary>
        [NotNull] private readonly IDictionary<ICallTreeNodeViewModel, TreeNode> myNodesMap = new Dictionary<ICallTreeNodeViewModel, TreeNode>();
        /// <summary>
        /// Gives each live model node a string id, used as the tree row id and shared with
        /// CurrentCallTreeDataRuleProvider for data rule lookups.
        /// </summary>
        [NotNull] private readonly IdMap<ICallTreeNodeViewModel> myIdMap = new IdMap<ICallTreeNodeViewModel>();
        private readonly IconHostBase myIconHost;
        /// <summary>
        /// Used both as the tree control id and as the key under which this tree's data rules are
        /// registered.
        /// </summary>
        public const string BeControlId = "DotTraceCallTree";
        public BeControl Data { get; }

        public RiderDotTraceCallTree(Lifetime lifetime, RiderActionGroupHost riderActionGroupHost, SnapshotDataRulesProvider snapshotDataRulesProvider,
            IconHostBase iconHost, IProviderContainer<ICallTree> callTreeContainer, INavigateToCode toCodeNavigation,
            IActionDefs actionDefs, CallTreePanelModel callTreePanelModel, IRiderViewSettingsProvider viewSettings,
            RiderDotTraceCallTreeToolbar toolbarFactory)
        {
            myIconHost = iconHost;
            // Rows are added top to bottom: toolbar, header, then the tree filling the remaining
            // space.
            var stackPanel = BeControls.GetEmptyGrid(GridOrientation.Y_AXIS);

            var toolbar = toolbarFactory.CreateToolbar(lifetime);

            // The four values are combined so the handler runs again when any of them changes.
            // Every checkbox and label it adds is owned by the per-value lifetime given to the
            // handler.
            callTreePanelModel.AreContinuationsAvailable.Combine(
                callTreePanelModel.AreAwaitsAvailable,
                callTreePanelModel.ContinuationPayload,
                callTreePanelModel.AwaitsPayload,
                (continuations, awaits, contPayload, awaitsPayload) => (continuations, awaits, contPayload, awaitsPayload))
                .SubscribeWithLifetimeSafe(lifetime, (checkBoxesLifetime, value) =>
                {
                    var (areContinuationsAvailable, areAwaitsAvailable, continuationPayload, awaitsPayload) = value;

                    if (areContinuationsAvailable || areAwaitsAvailable)
                    {
                        // Both payloads must be present even when only one kind is available;
                        // otherwise nothing is added for this value.
                        if (continuationPayload == null || awaitsPayload == null)
                            return;

                        if (areContinuationsAvailable)
                        {
                            // Toggling the checkbox changes continuation aggregation through the
                            // root stack.
                            AddAggregateCheckbox(toolbar, checkBoxesLifetime, callTreePanelModel.AggregateContinuations,
                                "AggregateConts", "+ Continuations", continuationPayload,
                                b => callTreePanelModel.RootStack.ChangeAsyncContinuationAggregation(b));
                        }

                        if (areAwaitsAvailable)
                        {
                            AddAggregateCheckbox(toolbar, checkBoxesLifetime, callTreePanelModel.AggregateAwaits,
                                "AggregateAwaits", "+ Awaits", awaitsPayload,
                                b => callTreePanelModel.RootStack.ChangeAsyncAwaitsAggregation(b));
                        }
                    }
                });
            stackPanel.AddElement(toolbar, BeSizingType.AUTO, BeAlignment.STRETCH);
            // The header gets no data of its own, only the backtrace flag and the fixed title.
            var header = CommonParts.TableHeader(lifetime, DataProviders.Null<string>(), callTreePanelModel.RootStack.IsBacktrace, "Call Tree");
            stackPanel.AddElement(header, BeSizingType.AUTO, BeAlignment.STRETCH);

            // Single selection, borders between columns, and a backend context menu with id
            // CallTreeContextMenu.
            var config = new TreeConfiguration(BeTreeSelection.SINGLE, ChildOffsetSize.S, false,
                BeShowBorders.COLUMNS, false, false, new BeBackendContextMenu("CallTreeContextMenu")).GetBeTreeConfiguration();

            // Each new ICallTree from the container runs the first callback below, which rebuilds
            // the tree from its root.
            var root = callTreeContainer.Data.ToProperty(lifetime, "CurrentCallTree");
            // The first callback sets up a call tree and returns its root element; the second
            // builds the controls for each element shown.
            var tree = root.GetBeTree<ICallTree, object>(lifetime, (callTreeLifetime, ct) =>
                {
                    // A null call tree yields no root, and the element callback below likewise
                    // returns an empty control list.
                    if (ct == null)
                        return null;

                    // Entries from the previous call tree are dropped before the new tree starts
                    // registering rows.
                    myIdMap.Clear();
                    myNodesMap.Clear();
                    ILoggerEx.Trace(ourLogger, "StructureProvider updated");

                    // Data rules are resolved against this tree and the shared id map, and are
                    // registered only for this tree's lifetime.
                    var contextCalculator = new CurrentCallTreeDataRuleProvider(ct, myIdMap);
                    snapshotDataRulesProvider.RegisterDataRuleProvider(callTreeLifetime, BeControlId,
                        s => contextCalculator.GetDataRules(s));

                    var structureProvider = ct.StructureProvider;
                    // Structural changes are applied to the view node of the parent named in
                    // args.Node.
                    structureProvider.ToUpdatedNodeProvider().Subscribe(callTreeLifetime,
                        args =>
                        {
                            ILoggerEx.Trace(ourLogger, "ToUpdatedNodeProvider r:{0}, old:{1}, new:{2}, idx:{3}",
                                args.Node, args.OldChild, args.NewChild, args.Index);
                            var treeNode = myNodesMap[args.Node];
                            UpdateNode(treeNode, args.Node, args, structureProvider);
                        });

                    // A model-side selection reaches the view only when the node already has a
                    // row; nodes inside unopened branches are skipped.
                    ct.SelectedNode.SubscribeSafe(callTreeLifetime, selectedNode =>
                    {
                        ILoggerEx.Trace(ourLogger, "SelectedNode node:{0}", selectedNode);
                        if (myNodesMap.TryGetValue(selectedNode, out var treeNode))
                            treeNode.Selected.Value = true;
                    });

                    // The root becomes the first element handed to the element callback.
                    return structureProvider.Root;
                }, (nodeLifetime, callTree, element, listProperties, treeProperties) =>
                {
                    if (callTree == null)
                        return new List<BeControl>();

                    var structureProvider = callTree.StructureProvider;
                    switch (element)
                    {
                        // Placeholder rows added for collapsed nodes render as plain text.
                        case LoadingNodeModel _:
                            return new List<BeControl> {"loading...".GetBeLabel()};
                        case ICallTreeNodeViewModel modelNode:
                        {
                            ourLogger.Trace("CreateNode " + PrintNode(modelNode));
                            // TreeNode bundles the row's selected, signal, expanded and children
                            // properties supplied by the tree.
                            var treeNode = new TreeNode(modelNode, listProperties.Selected, listProperties.Signal,
                                treeProperties.Expanded, treeProperties.Children);

                            // The opening action of the bracket runs at once, so the id returned
                            // here is already set when it is assigned to the row below.
                            var nodeId = PutNodeInMap(nodeLifetime, modelNode, treeNode);

                            // A collapsed non-root node with children gets a single
                            // LoadingNodeModel, so the row shows an expander without loading its
                            // children. The real children replace it when UpdateNode handles an
                            // update with no old or new child for that node once it is expanded.
                            if (modelNode != structureProvider.Root
                                && structureProvider.HasChildren(modelNode)
                                && !modelNode.IsExpanded)
                                treeNode.Children.Add(new LoadingNodeModel());
                            // This condition and the one above never both hold, so a row gets
                            // either the placeholder or its real children. A leaf gets neither,
                            // and the root is always filled.
                            if (modelNode == structureProvider.Root || structureProvider.HasChildren(modelNode) && modelNode.IsExpanded)
                                treeNode.Children.AddRange(structureProvider.GetChildren(modelNode));

                            BindExpanded(nodeLifetime, treeNode, structureProvider, modelNode);
                            BindSelected(nodeLifetime, treeNode, structureProvider, modelNode);
                            BindDoubleClick(nodeLifetime, treeNode, toCodeNavigation, modelNode);

                            var nodeDescription = BuildNodeGrid(nodeLifetime, modelNode);
                            listProperties.Id.Value = nodeId;
                            return new List<BeControl> {nodeDescription};
                        }
                        default:
                            // Only placeholder and call tree node elements are expected.
                            throw new ArgumentException("element");
                    }
                }, config, BeControlId);

            // Shown while the tree has no rows.
            tree.EmptyText.Value = new BeEmptyText("Loading...".ToModelRichText(), null, null, null);

            // ProgressSource may be null, in which case a null progress value is passed to
            // WithIndefiniteProgress.
            var progressAndTitleModel = callTreePanelModel.ProgressSource?.CreateProgressModel();
            var treeWithProgress = tree.WithIndefiniteProgress(lifetime, progressAndTitleModel?.DeferredInProgress);
            stackPanel.AddElement(treeWithProgress, BeSizingType.FILL, BeAlignment.STRETCH);
            Data = stackPanel;
        }

        /// <summary>
        /// aggregateState flows into a local property that backs the checkbox. Every change of that
        /// property, including values flowing in from aggregateState, is passed to change. A
        /// "(payload)" label in the payload colour is placed after the checkbox.
        /// </summary>
        private static void AddAggregateCheckbox([NotNull] BeToolbar toolbar, Lifetime checkBoxesLifetime,
            IDataProvider<bool> aggregateState, string propertyId, string description, string payload,
            Action<bool> change)
        {
            var asyncContinuations = new Property<bool>(checkBoxesLifetime, propertyId);
            aggregateState.FlowIntoProperty(checkBoxesLifetime, asyncContinuations);
            var checkboxAggregate = asyncContinuations.GetBeCheckBox(checkBoxesLifetime, description, true, false);
            asyncContinuations.Change.Advise_HasNew(checkBoxesLifetime, v => change(v.New));
            toolbar.LeftItems.Add(checkBoxesLifetime, checkboxAggregate);
            var control = new RichTextModel(new List<RichStringModel>
            {
                new RichStringModel("(", null, null, null),
                new RichStringModel(payload,
                    TimelineThemeColor.PayloadForeground.ToDualColor(),
                    null, null, default, default),
                new RichStringModel(")", null, null, null)
            }).GetBeRichText();
            toolbar.LeftItems.Add(checkBoxesLifetime, control);
        }

        /// <summary>
        /// Double-click navigates to the node's Fuid only when the navigator reports that it can.
        /// </summary>
        private static void BindDoubleClick(Lifetime nodeLifetime, TreeNode treeNode, INavigateToCode toCodeNavigation, ICallTreeNodeViewModel modelNode)
        {
            treeNode.DoubleClick.Advise(nodeLifetime, () =>
            {
                if (toCodeNavigation.CanNavigate(modelNode.Fuid))
                    toCodeNavigation.Navigate(modelNode.Fuid, false);
            });
        }

        /// <summary>
        /// The first action of AddBracket adds the node to both maps; the second removes it when
        /// nodeLifetime ends, so map entries live exactly as long as the row. Dictionary.Add throws
        /// if the same model node is registered again while its earlier row is still alive.
        /// </summary>
        private string PutNodeInMap(Lifetime nodeLifetime, ICallTreeNodeViewModel modelNode, TreeNode treeNode)
        {
            string nodeId = null;
            nodeLifetime.AddBracket(() =>
            {
                ourLogger.Trace("NodesMap Add key:" + PrintNode(modelNode));
                myNodesMap.Add(modelNode, treeNode);
                nodeId = myIdMap.AddAndGenerateId(modelNode);
            }, () =>
            {
                ourLogger.Trace("NodesMap Remove key:" + PrintNode(modelNode));
                myNodesMap.Remove(modelNode);
                myIdMap.RemoveByNode(modelNode);
            });
            return nodeId;
        }

        /// <summary>
        /// Builds one row: optional system and recursion fold buttons, then rich text of the form
        /// "P %  ShortName • payload (excluded) • FullName". For example, a node with a payload, a
        /// full name and no excluded payload renders percent, short name, payload and full name,
        /// separated by the bullet parts.
        /// </summary>
        private BeGrid BuildNodeGrid(Lifetime lifetime, ICallTreeNodeViewModel modelNode)
        {
            // Name and separator colour is the default theme colour unless the node is a system
            // frame.
            AbstractColor defaultColor = new ThemeColorId(default(ColorId));
            if (modelNode.IsSystem)
                defaultColor = TimelineThemeColor.SystemFrameForeground.ToDualColor();
            // When the node is struck out, the strike effect applies to every text part.
            var effectStyle = modelNode.IsStrokeOut ? EffectStyle.STROKE : EffectStyle.NONE;
            var nodeDescription = BeControls.GetAutoGrid(GridOrientation.X_AXIS);
            if (modelNode.IsSystemFoldable)
                nodeDescription.AddElement(SystemFoldingToggleButton(lifetime, modelNode), BeSizingType.AUTO, BeAlignment.STRETCH);
            if (modelNode.IsRecursiveFoldable)
                nodeDescription.AddElement(RecursiveFoldingToggleButton(lifetime, modelNode), BeSizingType.AUTO, BeAlignment.STRETCH);

            DualColor excludedPayloadColor = null;
            if (modelNode.ShowExcludedPayload)
                excludedPayloadColor = TimelineThemeColor.PayloadWhenExcludedForeground.ToDualColor();

            var nodeDescriptionRichConent = new RichTextModel(new List<RichStringModel>());
            var percent = modelNode.Percents;
            // The percent colour comes from ColorsConverter's scale for the percent value, unless
            // excluded payload is shown, in which case the excluded colour wins.
            var riderColor = excludedPayloadColor ?? ColorsConverter.ToDualColor(percent);
            var richStringModel = new RichStringModel(string.Format("{0} %  ", modelNode.Percents), riderColor,
                null, null, effectStyle, FontStyle.CALLTREE_BOLD);
            nodeDescriptionRichConent.Parts.Add(richStringModel);
            RiderConverters.AppendFormattedText(nodeDescriptionRichConent.Parts, modelNode.NamePair.ShortName, defaultColor, effectStyle);

            if (modelNode.FormattedPayload != null)
            {
                nodeDescriptionRichConent.Parts.Add(new RichStringModel(" • ", defaultColor, null, null, effectStyle, FontStyle.CALLTREE_REGULAR));
                // The payload uses the excluded colour when set, otherwise the normal payload
                // colour.
                var excludedPayloadColor1 = excludedPayloadColor ?? TimelineThemeColor.PayloadForeground.ToDualColor();
                var richStringModel2 = new RichStringModel(modelNode.FormattedPayload.ToString(), excludedPayloadColor1, null, null, effectStyle, FontStyle.CALLTREE_REGULAR);
                nodeDescriptionRichConent.Parts.Add(richStringModel2);
            }

            // The excluded payload value itself is shown in the normal payload colour, in
            // parentheses.
            if (modelNode.ShowExcludedPayload)
            {
                var excludedPayloadColor1 = TimelineThemeColor.PayloadForeground.ToDualColor();
                var richStringModel2 = new RichStringModel(string.Format(" ({0})", modelNode.ExcludedPayload), excludedPayloadColor1, null, null,
                    effectStyle, FontStyle.CALLTREE_REGULAR);
                nodeDescriptionRichConent.Parts.Add(richStringModel2);
            }
            if (modelNode.NamePair.HasFullName)
            {
                nodeDescriptionRichConent.Parts.Add(new RichStringModel(" • ", defaultColor, null, null, effectStyle, FontStyle.CALLTREE_REGULAR));
                RiderConverters.AppendFormattedText(nodeDescriptionRichConent.Parts, modelNode.NamePair.FullName, defaultColor, effectStyle);
            }

            var richText = nodeDescriptionRichConent.GetBeRichText();
            // The tooltip is set only when the name pair has one.
            if (modelNode.NamePair.Tooltip != null) 
                richText.Tooltip.Value = modelNode.NamePair.Tooltip.ToString();
            nodeDescription.AddElement(richText, BeSizingType.AUTO, BeAlignment.STRETCH);
            return nodeDescription;
        }

        /// <summary>
        /// Makes a toggle button bound to the node's IsRecursiveFolded, with one icon per state.
        /// The tooltip names the opposite action: unfold text while folded, fold text while
        /// unfolded.
        /// </summary>
        private BeToggleButton RecursiveFoldingToggleButton(Lifetime lifetime, ICallTreeNodeViewModel modelNode)
        {
            var isRecursiveFolded = BoolProperty(lifetime, "IsRecursiveFolded", modelNode,
                n => n.IsRecursiveFolded,
                (n, v) => n.IsRecursiveFolded = v
            );
            var recursiveFold = myIconHost.Transform(CallTreeThemedIcons.RecursionFoldable.Id);
            var recursiveUnfold = myIconHost.Transform(CallTreeThemedIcons.RecursionFolded.Id);
            var recursiveFoldingToggleButton = isRecursiveFolded.GetBeIconToggleButton(lifetime, recursiveFold, recursiveUnfold);
            recursiveFoldingToggleButton.UseLabelRenderer.Value = true;
            isRecursiveFolded
                .Select(lifetime, "Tooltip", isFolded => isFolded ? UIResources.CallTreeRecursiveUnfold : UIResources.CallTreeRecursiveFold)
                .FlowIntoRd(lifetime, recursiveFoldingToggleButton.Tooltip);

            return recursiveFoldingToggleButton;
        }

        /// <summary>
        /// Same as the recursion toggle, but bound to IsSystemFolded with the system folding icons
        /// and texts.
        /// </summary>
        private BeToggleButton SystemFoldingToggleButton(Lifetime lifetime, ICallTreeNodeViewModel modelNode)
        {
            var isSystemFolded = BoolProperty(lifetime, "IsSystemFolded", modelNode,
                n => n.IsSystemFolded,
                (n, v) => n.IsSystemFolded = v
            );
            var systemFold = myIconHost.Transform(CallTreeThemedIcons.SystemFoldingFold.Id);
            var systemUnfold = myIconHost.Transform(CallTreeThemedIcons.SystemFoldingUnfold.Id);
            var systemFoldingToggleButton = isSystemFolded.GetBeIconToggleButton(lifetime, systemFold, systemUnfold);
            systemFoldingToggleButton.UseLabelRenderer.Value = true;
            isSystemFolded
                .Select(lifetime, "Tooltip", isFolded => isFolded ? UIResources.CallTreeSystemUnfold : UIResources.CallTreeSystemFold)
                .FlowIntoRd(lifetime, systemFoldingToggleButton.Tooltip);
            return systemFoldingToggleButton;
        }

        /// <summary>
        /// The property is seeded once from the model, and only the view-to-model direction is
        /// subscribed afterwards.
        /// </summary>
        private static IProperty<bool> BoolProperty(Lifetime lifetime, string name, [NotNull] ICallTreeNodeViewModel modelNode,
            Func<ICallTreeNodeViewModel, bool> read, Action<ICallTreeNodeViewModel, bool> write)
        {
            var property = new Property<bool>(lifetime, name, read(modelNode));
            SubscribeBoolProperty(lifetime, name, modelNode, read, write, property);
            return property;
        }

        private static void SubscribeBoolProperty(Lifetime lifetime, string name, ICallTreeNodeViewModel modelNode,
            Func<ICallTreeNodeViewModel, bool> read, Action<ICallTreeNodeViewModel, bool> write, IProperty<bool> property)
        {
            property.Change.Advise_HasNew(lifetime, newValue =>
            {
                // Values already equal to the model's are not written back.
                if (newValue.New == read(modelNode))
                    return;
                ourLogger.Trace($"{name}.Change {PrintNode(modelNode)}, newValue: {newValue.New}");
                write(modelNode, newValue.New);
            });
        }

        /// <summary>
        /// Selecting or deselecting the root never reaches the model, and equal values are skipped.
        /// </summary>
        private static void BindSelected(Lifetime lifetime, TreeNode viewNode, ITreeListStructureProvider<ICallTreeNodeViewModel> structureProvider, ICallTreeNodeViewModel modelNode)
        {
            viewNode.Selected.Change.Advise_HasNew(lifetime, newValue =>
            {
                ourLogger.Trace($"{nameof(ITreeNodeViewModel.IsSelected)}.Change {PrintNode(modelNode)}, newValue: {newValue.New}");
                if (structureProvider.Root == modelNode || modelNode.IsSelected == newValue.New)
                    return;
                modelNode.IsSelected = newValue.New;
            });
        }

        /// <summary>
        /// Expansion of the root is ignored; other changes go through the provider's SetIsExpanded
        /// rather than setting the node directly.
        /// </summary>
        private static void BindExpanded(Lifetime lifetime, TreeNode viewNode, ITreeListStructureProvider<ICallTreeNodeViewModel> structureProvider, ICallTreeNodeViewModel modelNode)
        {
            viewNode.Expanded.Change.Advise_HasNew(lifetime, newValue =>
            {
                ourLogger.Trace($"{nameof(ITreeNodeViewModel.IsExpanded)}.Change {PrintNode(modelNode)}, newValue: {newValue.New}");
                if (structureProvider.Root == modelNode || modelNode.IsExpanded == newValue.New)
                    return;
                structureProvider.SetIsExpanded(modelNode, newValue.New);
            });
        }

        /// <summary>
        /// An update with neither old nor new child refreshes the node: it syncs Expanded and, for
        /// the root or an expanded node, rebuilds its children from the provider. Otherwise an old
        /// child is removed at Index and a new child inserted at Index. With both set this is a
        /// replacement: old child A at index 2 is removed and new child B takes index 2.
        /// </summary>
        private void UpdateNode(TreeNode treeNode, ICallTreeNodeViewModel updatedNode, NodeUpdatedEventArgs<ICallTreeNodeViewModel> updateEvent,
            ITreeListStructureProvider<ICallTreeNodeViewModel> structureProvider)
        {
            if (updateEvent.OldChild == null && updateEvent.NewChild == null)
            {
                ourLogger.Trace("UpdateNode old = new = null " + PrintNode(updatedNode));
                // Expanded is written only when it differs, and never for the root, whose view
                // state is not tied to the model.
                if (updatedNode != structureProvider.Root && treeNode.Expanded.Value != updatedNode.IsExpanded) treeNode.Expanded.Value = updatedNode.IsExpanded;
                if (updatedNode == structureProvider.Root || updatedNode.IsExpanded)
                {
                    // The whole list, including any loading placeholder, is replaced by the
                    // provider's current children.
                    treeNode.Children.Clear();
                    treeNode.Children.AddRange(structureProvider.GetChildren(updatedNode));
                }
            }
            if (updateEvent.OldChild != null)
            {
                ourLogger.Trace($"UpdateNode removing under {PrintNode(updatedNode)}, idx: {updateEvent.Index}");
                treeNode.Children.RemoveAt(updateEvent.Index);
            }
            if (updateEvent.NewChild != null)
            {
                ILoggerEx.Trace(ourLogger,
                    $"UpdateNode adding under {PrintNode(updatedNode)}, new {PrintNode(updateEvent.NewChild)} idx: {updateEvent.Index}");
                treeNode.Children.Insert(updateEvent.Index, updateEvent.NewChild);
            }
        }

        /// <summary>
        /// Builds a node description for trace logs and accepts null.
        /// </summary>
        private static string PrintNode(ICallTreeNodeViewModel node)
        {
            return node == null
                ? "null"
                : $"{node}, "
                  + $"isExpanded: {node.IsExpanded}, "
                  + $"isExpandable: {node.IsExpandable}, "
                  + $"isSelected: {node.IsSelected}, "
                  + $"isSysFolded: {node.IsSystemFolded}";
        }
    }
}
