/*
 * A solution component that does nothing beyond registering itself with the shared
 * RiderDataRuleProvider, once per solution, during construction. The data rules it supplies are
 * inherited from RiderBeControlsDataRuleProvider, since it declares no members of its own.
 */
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.ActionsRevised.Loader;
using JetBrains.Collections.Viewable;
using JetBrains.DotTrace.Common.Dal.Interface;
using JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.DotTrace.Ide.Rider.Actions;
using JetBrains.DotTrace.Ide.Rider.Helpers.Actions;
using JetBrains.DotTrace.Ide.Rider.ShellComponents;
using JetBrains.Lifetimes;
using JetBrains.Platform.RdFramework.Actions.Backend;
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;
using JetBrains.ProjectModel;
using JetBrains.Rider.Model;
using JetBrains.Util;

namespace JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local
{
    [SolutionComponent]
    public class SolutionDataRulesProvider : RiderBeControlsDataRuleProvider, IRiderDataRuleProviderPerSolution
    {
        public SolutionDataRulesProvider(
            Lifetime lifetime,
            RiderDataRuleProvider riderDataRuleProvider, 
            RiderDotTraceActionsSender forceThisComponentToLoad)
        {
            // The solution lifetime is passed along with this instance, so the registration is
            // scoped to that lifetime.
            riderDataRuleProvider.AddSolutionDataRuleProvider(lifetime, this);
        }  
    }
}
