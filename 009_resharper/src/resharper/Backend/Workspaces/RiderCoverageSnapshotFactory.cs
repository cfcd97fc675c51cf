/*
 * Builds the protocol snapshot for a workspace presentation and wires its coverage tree,
 * configuration, filters and search to components taken from that presentation.
 * CreateRiderSnapshot makes an empty RdVelriRoSnapshot and runs four bind methods, all subscribing
 * under the snapshot lifetime, so ending it detaches everything at once. Some bindings push
 * backend changes out; others route client requests back into the view models. Target framework
 * updates are posted as free-threaded tasks, and boolean state is paired through
 * RdFreeThreadedBinder.
 */
using System;
using System.Linq;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Application.UI.BindableLinq.DataFlow;
using JetBrains.Application.UI.BindableLinq.Impl;
using JetBrains.DataFlow;
using JetBrains.velriRo.Interactive.Core.Filtering.Presenters.Interface;
using JetBrains.velriRo.Interactive.Core.PresentationState.Model.Interface;
using JetBrains.velriRo.Interactive.Core.SnapshotCore.WorkspacePresentation.Interface;
using JetBrains.velriRo.Ide.Core.Highlighting.Model.Interface;
using JetBrains.velriRo.Workspace.Contract.CoverageTree;
using JetBrains.velriRo.RiderPlugin.Backend.CoverageTree;
using JetBrains.velriRo.RiderPlugin.Backend.RdModel;
using JetBrains.ProjectModel;
using JetBrains.Lifetimes;
using JetBrains.Rider.Model;
using JetBrains.Rd.Base;
using JetBrains.Rd.Tasks;
using JetBrains.Platform.RdFramework.Util;

namespace JetBrains.velriRo.RiderPlugin.Backend.Workspaces
{
    [SolutionComponent]
    internal class RiderCoverageSnapshotFactory
    {
        /// <summary>
        /// Used both by the free-threaded binders and by the task scheduler in
        /// StartUpdateRdModelTask.
        /// </summary>
        private readonly IShellLocks myShellLocks;

        public RiderCoverageSnapshotFactory(IShellLocks shellLocks)
        {
            myShellLocks = shellLocks;
        }

        public RdVelriRoSnapshot CreateRiderSnapshot(
            Lifetime snapshotLifetime,
            IWorkspacePresentation workspacePresentation)
        {
            var riderSnapshot = new RdVelriRoSnapshot();
            BindRiderCoverageTreeToContainer(snapshotLifetime, riderSnapshot.CoverageTree,
              workspacePresentation);
            BindRiderConfigurationToContainer(snapshotLifetime, riderSnapshot.Configuration,
              workspacePresentation);
            BindRiderCoverageTreeFilterToContainer(snapshotLifetime, riderSnapshot.ManualFilter,
              riderSnapshot.TargetFrameworkFilter, workspacePresentation);
            BindRiderCoverageTreeSearchToContainer(snapshotLifetime, riderSnapshot.Search,
              workspacePresentation);

            return riderSnapshot;
        }

        private static void BindRiderCoverageTreeToContainer(Lifetime lifetime,
            RdVelriRoCoverageTreeViewModel riderCoverageTree,
            IWorkspacePresentation workspacePresentation)
        {
            // Both change events forward no payload; the client gets only a structure-changed or
            // data-changed signal and must query again through the handlers set below.
            var coverageTreeViewModel = workspacePresentation.GetComponent<ICoverageTreeViewModel>();

            coverageTreeViewModel.CoverageTreeStructureChanged.Advise(lifetime,
             _ => { riderCoverageTree.TreeStructureChanged(); });
            coverageTreeViewModel.CoverageDetailsChanged.Advise(lifetime,
              _ => { riderCoverageTree.TreeDataChanged(); });

            // Null selections are skipped; otherwise node ids are unwrapped to their raw values
            // and sent as one select request. For example, selecting nodes with values 3 and 7
            // sends the list [3, 7] with the flag true.
            coverageTreeViewModel.SelectedNodes.ForEachValue_NotNull(lifetime,
              (lt, ids) =>
              {
                  var args = new RdVelriRoCoverageTreeSelectArgs(ids.Select(h => h.Value).ToList(),
                    true);
                  riderCoverageTree.Select(args);
              });

            // Tree contents are served on request: the client calls these handlers, and raw ids
            // are wrapped in CoverageNodeId before the view model is asked.
            riderCoverageTree.GetRoot.Set((_, unit) => coverageTreeViewModel.GetRoot());
            riderCoverageTree.HasChildren.Set((lt, nodeId) =>
              coverageTreeViewModel.HasChildren(new CoverageNodeId(nodeId)));
            riderCoverageTree.GetChildren.Set((lt, nodeId) =>
              coverageTreeViewModel.GetChildren(new CoverageNodeId(nodeId)));

            riderCoverageTree.Navigate.Advise(lifetime,
              nodeId => coverageTreeViewModel.Navigate(new CoverageNodeId(nodeId)));
            // The wait receives the call's own lifetime, and its task is converted to an RdTask
            // that the client can await.
            riderCoverageTree.WaitForAsyncUpdateFinished.Set((lt, _) =>
              coverageTreeViewModel.WaitForAsyncUpdateFinished(lt).ToRdTask());
        }

        private void BindRiderConfigurationToContainer(Lifetime lifetime,
            RdVelriRoSnapshotConfigurationViewModel riderConfiguration,
            IWorkspacePresentation workspacePresentation)
        {
            // The binder, scoped to this lifetime, pairs each backend property with its protocol
            // property; the strings name the binder and each binding.
            var binder = new RdFreeThreadedBinder(lifetime, myShellLocks,
              "RiderCoverageSnapshotFactory.ConfigurationBinder");
            var highlightingState = workspacePresentation.GetComponent<ISnapshotHighlightingState>();
            binder.Bind(highlightingState.HighlightingEnabled, riderConfiguration.HighlightingEnabled,
              "RiderCoverageSnapshotFactory.HighlightingEnabled");
            var presentationState =
              workspacePresentation.GetComponent<ISnapshotPresentationState>();
            binder.Bind(presentationState.FlattenNamespaces, riderConfiguration.FlattenNamespaces,
              "RiderCoverageSnapshotFactory.FlattenNamespaces");
        }

        private void BindRiderCoverageTreeFilterToContainer(Lifetime lifetime,
            RdVelriRoManualFilter rdManualFilter,
            RdVelriRoTargetFrameworkFilter rdFrameworkFilter,
            IWorkspacePresentation workspacePresentation)
        {
            var manualFilterFeaturePresenter =
              workspacePresentation.GetComponent<IManualFilterFeaturePresenter>();
            // Only a flag crosses over, recomputed from HasManuallyExcludedNodes on every change
            // event; the excluded nodes themselves are not sent.
            manualFilterFeaturePresenter.ExcludedNodesChanged.Advise(lifetime, _ =>
              rdManualFilter.CanResetExcludedNodes.SetValue(manualFilterFeaturePresenter
                .HasManuallyExcludedNodes));
            rdManualFilter.ResetExcludedNodes.Advise(lifetime,
              _ => manualFilterFeaturePresenter.ResetManuallyExcludedNodes());

            var frameworkFilterViewModel =
              workspacePresentation.GetComponent<ITargetFrameworkFilterFeaturePresenter>();

            // Text, description and visibility are copied only when the change carries a new
            // value, and each write runs as a separate free-threaded task instead of inside the
            // handler.
            frameworkFilterViewModel.Text.Change.Advise_HasNew(lifetime,
              args => StartUpdateRdModelTask(lifetime,
                () => rdFrameworkFilter.Text.Set(args.New)));
            frameworkFilterViewModel.Description.Change.Advise_HasNew(lifetime,
              args => StartUpdateRdModelTask(lifetime,
                () => rdFrameworkFilter.Description.Set(args.New)));
            frameworkFilterViewModel.Visible.Change.Advise_HasNew(lifetime,
              args => StartUpdateRdModelTask(lifetime,
                () => rdFrameworkFilter.Visible.Set(args.New)));

            // Every signal resends the whole list; all frameworks are sorted by id, while selected
            // frameworks keep their collection order.
            frameworkFilterViewModel.AllItems.ToSignal(lifetime)
              .Advise(lifetime,
                frameworks => StartUpdateRdModelTask(lifetime,
                  () => UpdateRdFrameworks(frameworks)));
            frameworkFilterViewModel.SelectedItems.ToSignal(lifetime)
              .Advise(lifetime,
                frameworks => StartUpdateRdModelTask(lifetime,
                  () => UpdateRdSelectedFrameworks(frameworks)));

            // Client requests are converted back with FromRd and then added to or removed from the
            // selected collection.
            rdFrameworkFilter.Select.Advise(lifetime,
              rdFramework => frameworkFilterViewModel.SelectedItems.Add(rdFramework.FromRd()));
            rdFrameworkFilter.Unselect.Advise(lifetime,
              rdFramework => frameworkFilterViewModel.SelectedItems.Remove(rdFramework.FromRd()));

            // The first push runs at once on the calling thread, so both protocol lists are filled
            // even if the collections never change.
            UpdateRdFrameworks(frameworkFilterViewModel.AllItems);
            UpdateRdSelectedFrameworks(frameworkFilterViewModel.SelectedItems);

            void UpdateRdFrameworks(
              System.Collections.Generic.IEnumerable<JetBrains.Util.Dotnet.TargetFrameworkIds.TargetFrameworkId>
                frameworks)
              => rdFrameworkFilter.AllTargetFrameworks.Set(frameworks.ToRd().OrderBy(h => h.Id)
                .ToList());

            void UpdateRdSelectedFrameworks(
              System.Collections.Generic.IEnumerable<JetBrains.Util.Dotnet.TargetFrameworkIds.TargetFrameworkId>
                frameworks)
              => rdFrameworkFilter.SelectedTargetFrameworks.Set(frameworks.ToRd().ToList());
        }

        private void BindRiderCoverageTreeSearchToContainer(Lifetime lifetime,
            RdVelriRoCoverageTreeSearch rdTreeSearch,
            IWorkspacePresentation workspacePresentation)
        {
            var coverageTreeSearchViewModel =
              workspacePresentation.GetComponent<ICoverageTreeSearchViewModel>();
            // Completion goes out as a bare signal and the search result is dropped; queries typed
            // on the client are written into the view model's query property.
            coverageTreeSearchViewModel.SearchIsFinished.Advise(lifetime,
              searchResult => rdTreeSearch.SearchIsFinished());
            rdTreeSearch.SearchQuery.Advise(lifetime,
              searchQuery => coverageTreeSearchViewModel.SearchQuery.SetValue(searchQuery));

            // A second binder under the same lifetime pairs the search-in-progress flag.
            var binder = new RdFreeThreadedBinder(lifetime, myShellLocks,
              "RiderCoverageSnapshotFactory.SearchBinder");
            binder.Bind(coverageTreeSearchViewModel.SearchInProgress, rdTreeSearch.InProgress,
              "RiderCoverageSnapshotFactory.SearchInProgress");
        }

        /// <summary>
        /// Queues the action on the shell task scheduler with free-threaded scheduling, under the
        /// given lifetime.
        /// </summary>
        private void StartUpdateRdModelTask(Lifetime lifetime, Action action)
        {
            myShellLocks.Tasks.StartNew(lifetime, Scheduling.FreeThreaded, action);
        }
    }
}
