/*
 * Exposes the exclusion-filtered actual issues together with a single processing state built from
 * several sources. Active sessions, outgoing subscriptions, the exclude service's state and the
 * initialization state are each moved to the main thread and combined. OutdateIssue runs its work
 * on the task scheduler, tied to an async lifetime owned by this provider.
 */
using System.Threading.Tasks;
using DPA.Plugin.Interfaces;
using DPA.Plugin.Interfaces.Services;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using JetBrains.Annotations;
using JetBrains.Collections.Viewable;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Common.Util.Tasks;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace DPA.Plugin.Implementation
{
    [UsedImplicitly]
    public class ReadyIssuesProvider : IReadyIssuesProvider
    {
        private static readonly ILogger ourLogger = Logger.GetLogger("ReadyIssuesProvider");
        private readonly IActualIssuesService myActualIssuesService;
        private readonly AsyncLifetime myAsyncLifetime;
        private readonly ITaskScheduler myTaskScheduler;

        public ReadyIssuesProvider(Lifetime lifetime, 
            ITaskScheduler taskScheduler, 
            IActualIssuesService actualIssuesService, 
            IIssuesExcludeService issuesExcludeService,
            ISessionsControllerFacade controller,
            IAsyncDataController<ProcessingState> initializationState)
        {
            // Scheduled outdate tasks are bound to this lifetime, which is derived from the
            // constructor's lifetime.
            myAsyncLifetime = new AsyncLifetime(lifetime, "ReadyIssuesProvider");
            myTaskScheduler = taskScheduler;
            myActualIssuesService = actualIssuesService;

            // Issues are passed through from the exclude service unchanged.
            ActualIssues = issuesExcludeService.ActualIssues;

            State = BuildFullState(lifetime, controller, issuesExcludeService.State, initializationState);
        }

        /// <summary>
        /// Reports Processing while any session or subscription exists or the exclude service is
        /// processing; otherwise it reports the initialization state.
        /// </summary>
        private static IDataProvider<ProcessingState> BuildFullState(
            Lifetime lifetime,
            ISessionsControllerFacade controller,
            IDataProvider<ProcessingState> processingStateProvider, 
            IAsyncDataController<ProcessingState> initializationStateProvider)
        {
            // The session count becomes a boolean and is switched to the main thread like the
            // other inputs before they are combined.
            var sessionsAreActive = controller.Sessions
                .CreateCount(lifetime)
                .ToDataProvider()
                .SwitchToMainThread()
                .Transform(sessionsCount => sessionsCount > 0);

            var outgoingSubscriptionsArePresented = controller.ActiveSubscriptionsCount
                .Transform(activeSubscriptionsCount => activeSubscriptionsCount > 0)
                .SwitchToMainThread();

            var mainThreadInitializationState = initializationStateProvider.SwitchToMainThread();
            var combinedState = sessionsAreActive
                .Combine(
                    outgoingSubscriptionsArePresented,
                    mainThreadInitializationState, 
                    processingStateProvider,
                    (hasSessions, hasSubscriptions, initializationState, processingState) =>
                    {
                        ourLogger.Verbose(
                            $"ProcessingState.Combine hasSessions: {hasSessions}, hasSubscriptions: {hasSubscriptions}, processingState: {processingState}, initializationState: {initializationState}");
                        // Example: with no sessions and no subscriptions, and an exclude state
                        // other than Processing, the result is whatever the initialization state
                        // is.
                        if (hasSessions)
                            return ProcessingState.Processing;
                        else if (hasSubscriptions)
                            return ProcessingState.Processing;
                        
                        if (processingState == ProcessingState.Processing)
                            return ProcessingState.Processing;

                        return initializationState;
                    });
            
            return combinedState;
        }

        public IDictionaryEvents<IssueId, Issue> ActualIssues { get; }
        public IDataProvider<ProcessingState> State { get; }

        public Task OutdateIssue(IssueId issueId)
        {
            // The cancellation token is not consulted, so the outdate call runs whole once the
            // scheduler starts it.
            return myTaskScheduler.Schedule(myAsyncLifetime, cancellationToken =>
                {
                    myActualIssuesService.Outdate(issueId);
                }
            );
        }
    }
}
