/*
 * Backs the Rider coverage tree by serving root and child nodes on demand. It fetches structure
 * info and coverage details in parallel and merges them into Rd nodes, keeping only the nodes the
 * active quick search accepts. Query changes are debounced with a wait time scaled to the
 * estimated tree size, then run through the quick-search presenter on the main thread. A counter
 * drives SearchInProgress, and each successful search fires SearchIsFinished. Structure changes
 * rerun the current search before the structure signal is forwarded. Selection requests are
 * expanded into the node plus its parent ids.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Application.UI.Utils;
using JetBrains.Application.UI.PopupLayout;
using JetBrains.Collections.Viewable;
using JetBrains.Common.Util.Tasks;
using JetBrains.velriRo.Interactive.Core.CoverageTree.Model.Interface;
using JetBrains.velriRo.Interactive.Core.CoverageTree.Presenters.Interface;
using JetBrains.velriRo.Interactive.Core.SnapshotCore.WorkspacePresentation;
using JetBrains.velriRo.Shared.CoverageTree;
using JetBrains.velriRo.Shared.Tasks;
using JetBrains.velriRo.Workspace.Contract.CoverageAnalysis;
using JetBrains.velriRo.Workspace.Contract.CoverageTree;
using JetBrains.IDE.UI;
using JetBrains.Lifetimes;
using JetBrains.UI.Icons;
using JetBrains.DataFlow;
using JetBrains.Platform.RdFramework.Util;
using JetBrains.Rider.Model;
using JetBrains.ReSharper.Host.Features.Services;
using JetBrains.ReSharper.Host.Platform.Icons;
using JetBrains.Util;
using JetBrains.Util.DataStructures;

namespace JetBrains.velriRo.RiderPlugin.Backend.CoverageTree
{

    [SnapshotPresentationComponent]
    internal class CoverageTreeViewModel : ICoverageTreeViewModel, ICoverageTreeSearchViewModel
    {
        private readonly Lifetime myLifetime;
        private readonly ICoverageTreeStructureProvider myTreeStructureProvider;
        private readonly ICoverageDetailsProvider myCoverageDetailsProvider;
        /// <summary>
        /// Ids of nodes shown even when they do not match, because their parent matched or was
        /// itself accepted. The set grows as GetChildren walks down the tree and is cleared after
        /// each completed search.
        /// </summary>
        private readonly ChunkHashSet<CoverageNodeId> myChildrenAcceptedByParentSet;
        private readonly ICoverageTreeQuickSearchPresenter myCoverageTreeQuickSearchPresenter;
        private readonly ICoverageTreeNavigationService myCoverageTreeNavigationService;
        private readonly ICoverageNodeIconProvider myCoverageNodeIconProvider;
        private readonly IconHost myIconHost;
        private readonly IShellLocks myShellLocks;

        /// <summary>
        /// Number of searches started but not yet finished. SearchInProgress stays true while it is
        /// above zero, so overlapping searches keep the flag on until the last one ends.
        /// </summary>
        private int mySearchInProgressCounter;


        public CoverageTreeViewModel(Lifetime lifetime, ICoverageTreeStructureProvider treeStructureProvider,
            ICoverageDetailsProvider coverageDetailsProvider, ICoverageNodesSelector coverageNodesSelector,
            ICoverageTreeQuickSearchPresenter coverageTreeQuickSearchPresenter, 
            ICoverageTreeNavigationService coverageTreeNavigationService,
            ICoverageNodeIconProvider coverageNodeIconProvider,
            IconHost iconHost,
            IShellLocks shellLocks)
        {
            myLifetime = lifetime;
            myTreeStructureProvider = treeStructureProvider;
            myCoverageDetailsProvider = coverageDetailsProvider;
            myCoverageTreeQuickSearchPresenter = coverageTreeQuickSearchPresenter;
            myCoverageTreeNavigationService = coverageTreeNavigationService;
            myCoverageNodeIconProvider = coverageNodeIconProvider;
            myIconHost = iconHost;
            myShellLocks = shellLocks;

            SelectedNodes = new Property<IEnumerable<CoverageNodeId>>(lifetime, "RiderCoverageTreeViewModel::" + nameof(SelectedNodes));
            // Each selection request takes a fresh lifetime from this sequence, which ends the
            // previous request's lifetime. A slow parent lookup for an older request is then bound
            // to an ended lifetime.
            var selectionLifetimes = new SequentialLifetimes(lifetime);
            coverageNodesSelector.SelectCoverageNodeRequested.Advise(lifetime, id => SelectNode(selectionLifetimes.Next(), id));


            CoverageTreeStructureChanged =
                new SimpleSignal(lifetime, "RiderCoverageTreeViewModel::" + nameof(CoverageTreeStructureChanged));
            CoverageDetailsChanged =
                new SimpleSignal(lifetime, "RiderCoverageTreeViewModel::" + nameof(CoverageDetailsChanged));
            treeStructureProvider.StructureChanged.Advise(lifetime, OnCoverageTreeStructureChanged);
            coverageDetailsProvider.DetailsChanged.FlowInto(lifetime, CoverageDetailsChanged);

            myChildrenAcceptedByParentSet = new ChunkHashSet<CoverageNodeId>();

            // The grouping event starts with a zero wait. Incoming prolongation means a new
            // FireIncoming extends the pending wait, so a burst of query edits produces one
            // OnSearchQueryUpdated.
            var searchQueryGroupingEvent = new FreeThreadedGroupingEvent(lifetime, myShellLocks.Tasks,
                    GroupingEventProlongation.Incoming, TimeSpan.Zero, isPersistent: true);
            searchQueryGroupingEvent.Outgoing.Advise(lifetime, OnSearchQueryUpdated);

            SearchIsFinished = new JetBrains.DataFlow.Signal<bool>(lifetime, "RiderCoverageTreeSearchViewModel::" + nameof(SearchIsFinished));
            SearchInProgress = new Property<bool>(lifetime, "RiderCoverageTreeSearchViewModel::" + nameof(SearchInProgress));
            SearchQuery = new Property<string>(lifetime, "RiderCoverageTreeSearchViewModel::" + nameof(SearchQuery));

            // Every query change ends the previous change's size estimate, so only the latest
            // change sets the wait time and fires the event.
            var searchQueryLifetimes = new SequentialLifetimes(lifetime);
            SearchQuery.Change.Advise(lifetime, () =>
            {
                // Estimate tree size to make search responsive despite possibly large trees.
                GetSearchWaitTime(searchQueryLifetimes.Next()).OnSuccess(time => 
                {
                    // The wait time is assigned before firing so that this firing already uses the
                    // size-based delay.
                    searchQueryGroupingEvent.WaitTime = time;
                    searchQueryGroupingEvent.FireIncoming();
                });
            });
        }

        #region CoverageTreeViewModel method

        public async System.Threading.Tasks.Task<RdVelriRoCoverageNode> GetRoot()
        {
            // Both requests start before the await, so structure and details load concurrently.
            var getRootInfoTask = myTreeStructureProvider.GetRootNodeInfo();
            var getRootDetailsTask = myCoverageDetailsProvider.GetRootDetails();
            await System.Threading.Tasks.Task.WhenAll(getRootInfoTask, getRootDetailsTask);
            return CreateRiderCoverageNode(getRootInfoTask.Result, getRootDetailsTask.Result);
        }

        public async System.Threading.Tasks.Task<bool> HasChildren(CoverageNodeId nodeId)
        {
            // With a non-empty filter, a node that has matching descendants reports children
            // without querying the structure provider.
            if (!string.IsNullOrEmpty(myCoverageTreeQuickSearchPresenter.QuickSearchFilter) && myCoverageTreeQuickSearchPresenter.NodeHasQuickSearchMatchingChildren(nodeId))
                return true;

            var nodeInfo = await myTreeStructureProvider.GetNodeInfo(nodeId);
            // An unknown node (null info) is treated as having no children.
            return nodeInfo?.HasChildren ?? false;
        }

        public async System.Threading.Tasks.Task<List<RdVelriRoCoverageNode>> GetChildren(CoverageNodeId nodeId)
        {
            var getNodeInfos = myTreeStructureProvider.GetChildInfos(nodeId);
            var getChildDetails = myCoverageDetailsProvider.GetChildDetails(nodeId);
            await System.Threading.Tasks.Task.WhenAll(getNodeInfos, getChildDetails);

            var nodeInfos = getNodeInfos.Result;
            var details = getChildDetails.Result;

            // Infos and details are paired by index, so if their counts differ the children are
            // dropped rather than mismatched.
            if (nodeInfos.Length != details.Length)
                return new List<RdVelriRoCoverageNode>();

            // If this node was accepted through its parent or matches the search itself, all of
            // its children become accepted too. As a result, a matching node's whole subtree stays
            // visible as it is expanded.
            if (myChildrenAcceptedByParentSet.Contains(nodeId) ||
                myCoverageTreeQuickSearchPresenter.NodeMatchesQuickSearch(nodeId))
            {
                myChildrenAcceptedByParentSet.AddRange(nodeInfos.Select(ni => ni.Id));
            }

            var rdChildren = new List<RdVelriRoCoverageNode>(nodeInfos.Length);
            for (int i = 0; i < nodeInfos.Length; i++)
            {
                if (NodeIsAcceptedBySearchRequest(nodeInfos[i]))
                    rdChildren.Add(CreateRiderCoverageNode(nodeInfos[i], details[i]));
            }

            return rdChildren;
        }
        
        public ISimpleSignal CoverageTreeStructureChanged { get; }
        public ISimpleSignal CoverageDetailsChanged { get; }

        public IProperty<string> SearchQuery { get; }

        public IProperty<bool> SearchInProgress { get; }

        public JetBrains.DataFlow.ISignal<bool> SearchIsFinished { get; }

        public void Navigate(CoverageNodeId nodeId) => myCoverageTreeNavigationService
            .TryLocateCoverageNodeInCodeAsync(nodeId, new PopupWindowContextSource(_ => RiderMainWindowCenteredPopupWindowContextStub.Instance));

        public IProperty<IEnumerable<CoverageNodeId>> SelectedNodes { get; }
        public System.Threading.Tasks.Task WaitForAsyncUpdateFinished(Lifetime lifetime) => myTreeStructureProvider.WhenCurrentModificationFinished();

        #endregion

        private RdVelriRoCoverageNode CreateRiderCoverageNode(NodeInfo coverageNodeInfo, CoverageDetails coverageDetails)
        {
            // The name is empty if either the name or the kind is null, and an empty name also
            // suppresses the icon.
            string name = coverageNodeInfo.FullPresentableName == null || coverageNodeInfo.Kind == null
                ? string.Empty
                : coverageNodeInfo.FullPresentableName;

            IconId? iconId = name.IsNullOrEmpty()
                ? null
                : myCoverageNodeIconProvider.GetIcon(coverageNodeInfo.Kind, coverageNodeInfo.Modifier);

            IconModel rdIconModel = myIconHost.Transform(iconId);

            // Highlightings are converted from start and count to start and end; for example,
            // start 3 with count 4 becomes 3..7. An empty list is sent as null.
            var highlightings = myCoverageTreeQuickSearchPresenter.GetQuickSearchHighlightings(coverageNodeInfo.Id, name)
                .Select(h => new RdVelriRoCoverageNodeHighlightingRange(h.Start, h.Start + h.Count)).ToList();

            // The uncovered count is derived as total minus covered; for example, 40 total and 30
            // covered gives 10. Priority falls back to 0 when there is no kind.
            return new RdVelriRoCoverageNode(coverageNodeInfo.Id.Value,
                name,
                rdIconModel,
                coverageDetails.CoveragePercent,
                coverageDetails.TotalStatements,
                coverageDetails.TotalStatements - coverageDetails.CoveredStatements,
                coverageNodeInfo.Kind?.Priority ?? 0,
                highlightings.IsNullOrEmpty() ? null : highlightings);
        }

        /// <summary>
        /// Maps the estimated node count to a debounce delay. Below 1000 nodes there is no delay,
        /// and above 50000 the delay is capped at 500 ms. In between, integer division gives
        /// count/100 ms; for example, 20000 nodes gives 200 ms. At 50000 this also yields 500 ms,
        /// so the cap joins the linear part without a jump.
        /// </summary>
        private System.Threading.Tasks.Task<TimeSpan> GetSearchWaitTime(Lifetime lifetime)
        {
            return myTreeStructureProvider.GetEstimatedNodesCount()
                .ContinueWithExceptionPropagation(
                    nodesCount =>
                    {
                        // A negative estimate is turned into cancellation, so the constructor's
                        // OnSuccess continuation neither sets the wait time nor fires the event.
                        if (nodesCount < 0)
                            throw new OperationCanceledException();
                        if (nodesCount < 1000)
                            return TimeSpan.Zero;
                        if (nodesCount > 50000)
                            return TimeSpan.FromMilliseconds(500); // Max allowed wait time.
                        return TimeSpan.FromMilliseconds(nodesCount / 100); // Linear search delay.
                    }, lifetime, myShellLocks.Tasks.Scheduler);
        }

        private void OnSearchQueryUpdated()
        {
            // The query value is read when the grouped event fires, so the latest text is searched
            // rather than the text that triggered the change.
            InternalQuickSearch(() => myCoverageTreeQuickSearchPresenter.PrepareQuickSearch(SearchQuery.Value));
        }
        
        private void OnCoverageTreeStructureChanged()
        {
            // The search is only scheduled here, so the structure signal fires before the repeated
            // search completes.
            InternalQuickSearch(() => myCoverageTreeQuickSearchPresenter.RepeatQuickSearch());
            CoverageTreeStructureChanged.Fire();
        }

        private void InternalQuickSearch(Func<System.Threading.Tasks.Task<bool>> getSearchTask)
        {
            // The counter is raised on the main thread before the search starts and lowered in the
            // continuation whatever the outcome. This keeps SearchInProgress balanced even when a
            // search fails or is cancelled.
            myShellLocks.Tasks.StartNew(myLifetime, Scheduling.MainGuard,
                () =>
                {
                    SearchInProgress.Value = ++mySearchInProgressCounter > 0;
                    getSearchTask().ContinueWith(t =>
                    {
                        SearchInProgress.Value = --mySearchInProgressCounter > 0;
                        // Faulted or cancelled searches leave the accepted set unchanged and fire
                        // nothing.
                        if (t.Status != System.Threading.Tasks.TaskStatus.RanToCompletion)
                            return;

                        // Acceptances inherited under the previous filter no longer apply, so the
                        // set is cleared and later rebuilt by GetChildren.
                        myChildrenAcceptedByParentSet.Clear();
                        SearchIsFinished.Fire(t.Result);
                    }, myLifetime, continuationOptions: System.Threading.Tasks.TaskContinuationOptions.None,
                        scheduler: myShellLocks.Tasks.UnguardedMainThreadScheduler);
                });
        }

        /// <summary>
        /// A node passes if it was inherited from an accepted parent, has matching descendants, or
        /// matches the search itself.
        /// </summary>
        private bool NodeIsAcceptedBySearchRequest(NodeInfo nodeInfo) => 
            myChildrenAcceptedByParentSet.Contains(nodeInfo.Id) ||
            myCoverageTreeQuickSearchPresenter.NodeHasQuickSearchMatchingChildren(nodeInfo.Id) || 
            myCoverageTreeQuickSearchPresenter.NodeMatchesQuickSearch(nodeInfo.Id);

        /// <summary>
        /// The new selection lists the node first, followed by its parent ids in the order the
        /// provider returns them. For example, parents [p1, p2] give [node, p1, p2].
        /// </summary>
        private void SelectNode(Lifetime lifetime, CoverageNodeId nodeId)
        {
            myTreeStructureProvider.GetParentIds(nodeId)
                .ContinueWithExceptionPropagation(parents =>
                {
                    var idsToSelect = new List<CoverageNodeId>(parents.Length + 1) {nodeId};
                    idsToSelect.AddRange(parents);
                    SelectedNodes.Value = idsToSelect;
                }, lifetime, myShellLocks.Tasks.GuardedMainThreadScheduler);
        }
    }    
}
