/*
 * Navigates from a profiled function to its source in the open solution. Both entry points queue
 * work on the threading service under the component lifetime and look up the function's navigation
 * info. They then turn that info into declared elements through the PSI while holding a read lock.
 * Navigate hands every candidate to the declared-element navigation service and reports problems
 * through popups. The silent variant moves to the source only when there is exactly one element
 * with exactly one text range; otherwise it reports to the status bar.
 */
using System.Linq;
using JetBrains.ProjectModel;
using JetBrains.Application.StdApplicationUI.StatusBars;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.Controls.JetPopupMenu;
using JetBrains.Application.UI.PopupLayout;
using JetBrains.Common.Util.Metadata;
using JetBrains.Common.Util.Metadata.Navigation;
using JetBrains.Common.Util.Navigation;
using JetBrains.Lifetimes;
using JetBrains.Annotations;
using JetBrains.Application.Environment;
using JetBrains.DotTrace.DataStructures.Snapshot;
using JetBrains.DotTrace.Features.SnapshotSelector.Selectors.DalAdapters;
using JetBrains.ReSharper.Feature.Services.Navigation;
using JetBrains.ReSharper.Psi;
using JetBrains.Util;
using JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions;
using JetBrains.ReSharper.Resources.Shell;
using JetBrains.ReSharper.Feature.Services.Navigation.NavigationExtensions;

namespace JetBrains.DotTrace.Ide.Core.Common.SnapshotComponents.Psi
{
    [SnapshotComponent]
    public class ToSourceCodeNavigationService : NavigateToCodeBase
    {
        private readonly JetPopupMenus myJetPopupMenus;
        private readonly IMainWindowPopupWindowContext myMainWindowPopupWindowContext;
        private readonly Lifetime myLifetime;
        /// <summary>
        /// Not readonly: it is cleared when the lifetime ends, after which element lookup yields
        /// nothing and text-range navigation returns early.
        /// </summary>
        private ISolution mySolution;
        private readonly IStatusBar myStatusBar;
        private readonly IThreading myThreading;
        private readonly INavigationInfoProviderMerged myNavigationInfoProvider;
        private readonly IDeclaredElementNavigationService myDeclaredElementNavigationService;

        public ToSourceCodeNavigationService(
            Lifetime lifetime,
            ISolution solution,
            IMainWindowPopupWindowContext mainWindowPopupWindowContext,
            JetPopupMenus jetPopupMenus,
            IStatusBar statusBar,
            IThreading threading,
            INavigationInfoProviderMerged navigationInfoProvider,
            IDeclaredElementNavigationService declaredElementNavigationService
            )
            : base(jetPopupMenus)
        {
            myLifetime = lifetime;
            mySolution = solution;
            lifetime.AddAction(() => { mySolution = null; });
            myMainWindowPopupWindowContext = mainWindowPopupWindowContext;
            myJetPopupMenus = jetPopupMenus;
            myStatusBar = statusBar;
            myThreading = threading;
            myNavigationInfoProvider = navigationInfoProvider;
            myDeclaredElementNavigationService = declaredElementNavigationService;
        }

        public override void NavigateToSingleMatchSilently(FunctionUIDm fuid)
        {
            // The work is queued against myLifetime and labelled with this method's name; every
            // outcome except a single match ends in a status-bar message rather than a popup.
            myThreading.ExecuteOrQueue(myLifetime, nameof(ToSourceCodeNavigationService) + "." + nameof(NavigateToSingleMatchSilently),
                () =>
                {
                    CallTreeNavigationInfo navigationInfo = myNavigationInfoProvider.GetNavigationInfo(fuid);
                    if (navigationInfo == null)
                    {
                        NavigationMessages.ShowNoSourceFound(myStatusBar);
                        return;
                    }

                    // The read lock is held to the end of the lambda, covering both the element
                    // lookup and NavigateFirstTextRange, which also reads the PSI.
                    using var readLockCookie = ReadLockCookie.Create();

                    var declaredElements = GetDeclaredElements(navigationInfo).ToArray();

                    if (declaredElements.Any() == false)
                    {
                        NavigationMessages.ShowNoSourceFound(myStatusBar);
                        return;
                    }

                    // Two or more candidates are not resolved silently: the user is only told that
                    // there are multiple destinations, and no chooser is shown.
                    if (declaredElements.Length > 1)
                    {
                        NavigationMessages.ShowMultipleDestinations(myStatusBar);
                        return;
                    }

                    NavigateFirstTextRange(declaredElements.First());
                });
        }

        public override void Navigate(FunctionUIDm fuid, bool transferFocus)
        {
            myThreading.ExecuteOrQueue(myLifetime, nameof(ToSourceCodeNavigationService) + "." + nameof(Navigate),
                () =>
                {
                    CallTreeNavigationInfo navigationInfo = myNavigationInfoProvider.GetNavigationInfo(fuid);
                    if (navigationInfo == null)
                    {
                        NavigationMessages.ShowNoSourceFound(myJetPopupMenus);
                        return;
                    }

                    // Besides the read lock, a universal compilation context is set when none is
                    // already in effect, covering the element lookup and the candidate execution
                    // inside these scopes.
                    using (ReadLockCookie.Create())
                    using (CompilationContextCookie.GetExplicitUniversalContextIfNotSet())
                    {
                        var declaredElements = GetDeclaredElements(navigationInfo).ToArray();
                        if (declaredElements.Any() == false)
                        {
                            NavigationMessages.ShowNoSourceFound(myJetPopupMenus);
                            return;
                        }

                        // Unlike the silent path, several elements are all passed on here, and
                        // transferFocus is forwarded as given.
                        myDeclaredElementNavigationService.ExecuteCandidates(declaredElements, myMainWindowPopupWindowContext.Source, transferFocus);
                    }
                });
        }


        [NotNull]
        private IDeclaredElement[] GetDeclaredElements(CallTreeNavigationInfo navigationInfo)
        {
            // After lifetime termination the solution is gone, so an empty array is returned and
            // callers report that no source was found.
            if (mySolution == null)
                return EmptyArray<IDeclaredElement>.Instance;
            var info = NavigationInfoContainerBuilder.Build(navigationInfo);
            // The navigation info is first converted into a container and then matched against the
            // solution; the result is copied to an array, so it is never null.
            return PsiNavigationHelper.GetDeclaredElementsByNavigationInfo(mySolution, info, true).ToArray();
        }

        private void NavigateFirstTextRange(IDeclaredElement declaredElement)
        {
            if (mySolution == null)
                return;
            var projectFileTextRanges = PsiNavigationHelper.GetProjectFileTextRangesByDeclaredElement(mySolution, declaredElement).ToArray();
            if (!projectFileTextRanges.Any())
            {
                NavigationMessages.ShowNoSourceFound(myStatusBar);
                return;
            }

            // The same one-match rule used for elements applies to text ranges: none reports no
            // source, and several report multiple destinations.
            if (projectFileTextRanges.Length > 1)
            {
                NavigationMessages.ShowMultipleDestinations(myStatusBar);
                return;
            }

            var projectFileTextRange = projectFileTextRanges.First();
            projectFileTextRange.Navigate(myMainWindowPopupWindowContext.Source, false); // transferFocus = false
        }
    }
}
