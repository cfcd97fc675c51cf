/*
 * Turns data constants sent by the Rider frontend into backend data rules. A velriRo constant with
 * a focused workspace id yields that workspace id plus a lazily evaluated coverage-tree selection.
 * A constant with Unity extra arguments yields those arguments. The selection is read from the
 * solution's Rd model when the data is requested, and other constant types yield no rules.
 */
#nullable enable
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.velriRo.Interactive.Core.CoverageTree;
using JetBrains.velriRo.Interactive.Core.Workspaces;
using JetBrains.Platform.RdFramework.Actions.Backend;
using JetBrains.ProjectModel;
using JetBrains.Rider.Model;
using JetBrains.Util;
using JetBrains.velriRo.Workspace;
using JetBrains.velriRo.Workspace.Contract.CoverageTree;
using JetBrains.ReSharper.Host.Features;
using JetBrains.ReSharper.Host.Features.ProjectModel;

namespace JetBrains.velriRo.RiderPlugin.Backend.FrontendDataContext
{
    public class RiderDataConstants
    {
        /// <summary>
        /// Data key under which the Unity extra arguments supplied by the frontend are exposed to
        /// backend consumers.
        /// </summary>
        public static readonly DataConstant<IReadOnlyList<string>> UnityExtraArguments =
            new DataConstant<IReadOnlyList<string>>(nameof(UnityExtraArguments));
    }
    
    [ShellComponent]
    internal class RiderFrontendDataRuleProvider : IRdDataRuleProvider
    {
        [NotNull]
        private readonly RiderSolutionManager mySolutionOwner;
        
        public RiderFrontendDataRuleProvider([NotNull] RiderSolutionManager solutionOwner)
        {
            mySolutionOwner = solutionOwner;
        }

        public IEnumerable<IDataRule> GetDataRules(RdDataConstant constant)
        {
            // Constants of any other type contribute no rules.
            if (!(constant is RdVelriRoDataConstant frontendDataConstant))
                return EmptyArray<IDataRule>.Instance;

            IList<IDataRule> rules = new List<IDataRule>();
            if (!frontendDataConstant.FocusedWorkspaceId.IsNullOrEmpty())
            {
                // The selection rule takes a factory, so the frontend's current selection is
                // looked up when the data is asked for, not when the rules are built.
                rules = rules.AddRule("FocusedWorkspaceId", WorkspaceDataConstants.FocusedWorkspaceId,
                    new WorkspaceId(frontendDataConstant.FocusedWorkspaceId))
                    .AddRule("CoverageTreeSelectedNodes", CoverageTreeDataConstant.SELECTED_NODES, _ => GetSelectedNodes(frontendDataConstant.FocusedWorkspaceId));
            }

            // Null or empty argument lists add no rule, leaving the key unset.
            if (!frontendDataConstant.UnityExtraArguments.IsNullOrEmpty())
            {
                rules = rules.AddRule("UnityExtraArguments", RiderDataConstants.UnityExtraArguments,
                    frontendDataConstant.UnityExtraArguments);
            }

            return rules;
        }

        private IEnumerable<CoverageNodeId> GetSelectedNodes(string workspaceId)
        {
            // Any missing link in the chain yields an empty selection rather than an error: no
            // open solution, no model, an unknown workspace id, no snapshot, or no coverage tree.
            var rdVelriRoCoverageTree = TryGetVelriRoModel()?.Workspaces.GetValueSafe(workspaceId)?.Snapshot.Value
                ?.CoverageTree;
            if (rdVelriRoCoverageTree == null)
                return EmptyList<CoverageNodeId>.Instance;
            // Rd stores the selection as raw ids, which are wrapped back into CoverageNodeId
            // lazily as the caller enumerates.
            var indices = rdVelriRoCoverageTree.SelectedNodes.Value;
            return indices.Select(id => new CoverageNodeId(id));
        }

        [CanBeNull]
        private VelriRoModel TryGetVelriRoModel()
        {
            // Returns null when no solution is open or the solution has no SolutionModel
            // component.
            return mySolutionOwner.CurrentSolution?.TryGetComponent<SolutionModel>()?.GetCurrentSolution()
                .GetVelriRoModel();
        }
    }
}
