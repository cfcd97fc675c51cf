/*
 * Forwards navigation-info requests to an INavigationInfoProviderMerged reached through an
 * accessor, resolving the underlying provider afresh on each call.
 */
using JetBrains.Lifetimes;
using JetBrains.Common.Util;
using JetBrains.Common.Util.Metadata;
using JetBrains.Common.Util.Metadata.Navigation;
using JetBrains.DotTrace.DataStructures.Snapshot;
using JetBrains.DotTrace.Features.SnapshotSelector.Selectors.DalAdapters;

namespace JetBrains.DotTrace.Ide.Core.Common.SnapshotComponents
{
    [SnapshotComponent]
    public class NavigationInfoProvider : INavigationInfoProviderMerged
    {
        private readonly IAccessor<INavigationInfoProviderMerged> myNavigationInfoProviderAccessor;

        public NavigationInfoProvider(
            Lifetime lifetime,
            IAccessor<INavigationInfoProviderMerged> navigationInfoProviderAccessor)
        {
            myNavigationInfoProviderAccessor = navigationInfoProviderAccessor;
        }

        public CallTreeNavigationInfo GetNavigationInfo(FunctionUIDm fuid)
        {
            // Lifetime.Using opens a lifetime that ends when the lambda returns, so the provider
            // obtained with it serves only this one lookup and anything the accessor ties to lt is
            // released right after.
            return Lifetime.Using(lt =>
            {
                var provider = myNavigationInfoProviderAccessor.Get(lt);
                return provider.GetNavigationInfo(fuid);
            });
        }
    }
}
