/*
 * Extension methods that fill a build-configuration scope.
 * RegisterBackendBuildConfigurationCashedScopeComponents registers storage, cache, issue,
 * filtering, cleanup and session services, mostly as singletons, and Init then builds some of them
 * and starts the initialization work. Init must run after the registrations, because it resolves
 * the issue, exclusion, matcher, cleaner, statistics and session services by interface. That work
 * runs on the high-priority scheduler and moves the shared ProcessingState from Processing to
 * Ready.
 */
using System;
using Armature;
using Armature.Core;
using DPA.Plugin.Dal.Storage;
using DPA.Plugin.Dal.Storage.Impl;
using DPA.Plugin.Dal.Storage.Impl.Cleaner;
using DPA.Plugin.Implementation;
using DPA.Plugin.Implementation.Inspector.Inspections;
using DPA.Plugin.Implementation.SuspicionMatcherService;
using DPA.Plugin.Interfaces;
using DPA.Plugin.Interfaces.Services;
using DPA.Plugin.SolutionComponents;
using JetBrains.Annotations;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Lifetimes;
using JetBrains.Util;

using JetBrains.Common.Util.Tasks;
using  DPA.Plugin.Model;

// ReSharper disable CheckNamespace
namespace DPA.Plugin.Assembler
{
  public static partial class BuildConfigurationSolutionScopeBuilder
  {
    public static void RegisterBackendBuildConfigurationCashedScopeComponents([NotNull] this Builder builder,
      string moniker = null)
    {
      builder.Treat<IMetadataStorage>()
        .AsCreated<MetadataStorage>()
        .AsSingleton();
      builder.Treat<IMetadataCache>()
        .AsCreated<MetadataCache>()
        .AsSingleton();
      builder.Treat<ISuspicionStorage>()
        .AsCreated<SuspicionStorage>()
        .AsSingleton();
      builder.Treat<ISuspicionCache>()
        .AsCreated<SuspicionCache>()
        .AsSingleton();
      builder.Treat<IIssueStorage>()
        .AsCreated<IssueStorage>()
        .AsSingleton();
      builder.Treat<IssuePersistenceHelper>()
        .AsIs()
        .AsSingleton();
      builder.Treat<IStorageStatistics>()
        .AsCreated<StorageStatistics>()
        .AsSingleton();
      builder.Treat<IOutdaterArchiveStorage>()
        .AsCreated<OutdaterArchiveStorage>()
        .AsSingleton();
      // Unlike the solution-level mapping, which hands out the whole IStorage, this narrows
      // storage to the scope for the current BuildConfigurationInfo, built once.
      builder.Treat<IStorageScope>()
        .AsCreatedWith((IStorage storage, BuildConfigurationInfo info) => storage.GetBuildConfigurationStorageScope(info))
        .AsSingleton();
      // Starts as Processing, and Init sets it to Ready only after loading and cleanup complete.
      builder.Treat<IAsyncDataController<ProcessingState>>()
        .AsInstance(DataProviders.CreateAsync(ProcessingState.Processing));
      builder.Treat<ISuspicionMatcherService>()
        .AsCreated<SuspicionMatcherService>()
        .AsSingleton();
      
      builder.Treat<IActualIssuesOverThreshold>()
        .AsCreated<ActualIssuesOverThreshold>()
        .AsSingleton();
      
      // Exposes the Provider of the IFilterSettings component as the filter-state data source.
      builder.Treat<IDataProvider<FilterState>>().AsCreatedWith(() =>
        builder.Build<IFilterSettings>().Provider);
      builder.Treat<IIssuesFilterService>()
        .AsCreated<IssuesFilterService>()
        .AsSingleton();
      builder.Treat<IIssuesExcludeService>()
        .AsCreated<IssuesExcludeService>()
        .AsSingleton();
      builder.Treat<IActualIssuesService>()
        .AsCreated<Implementation.ActualIssuesService.ActualIssuesService>()
        .AsSingleton();
      builder.Treat<IProcessFilterService>()
        .AsCreated<ProcessFilterService>()
        .AsSingleton();

      // The monitoring implementation is chosen once, at registration, from the running platform:
      // the Windows one on Windows and the Linux one everywhere else.
      if (PlatformUtil.IsRunningUnderWindows)
        builder.Treat<IProfileAnythingMonitoringService>()
          .AsCreated<WindowsProfileAnythingMonitoringService>()
          .AsSingleton();
      else
        builder.Treat<IProfileAnythingMonitoringService>()
          .AsCreated<LinuxProfileAnythingMonitoringService>()
          .AsSingleton();

      builder.Treat<IReadyIssuesProvider>()
        .AsCreated<ReadyIssuesProvider>()
        .UsingParameters(ForParameter
          .OfType<ITaskScheduler>()
          .UseToken(SchedulerPriorityTokens.SchedulerHighPriorityToken))
        .AsSingleton();
      
      builder.Treat<IStorageCleaner>()
        .AsCreated<StorageCleaner>()
        .AsSingleton();

      builder.Treat<IStorageCleanerConstants>()
        .AsCreated<StorageCleanerConstants>()
        .AsSingleton();

      // Both threshold interfaces redirect to the single RelevanceThreshold instance, so a change
      // made through one is seen through the other.
      builder.Treat<IInspectingRelevanceThreshold>()
        .As<RelevanceThreshold>();
      builder.Treat<IPresentingRelevanceThreshold>()
        .As<RelevanceThreshold>();
      builder.Treat<RelevanceThreshold>()
        .AsIs()
        .AsSingleton();

      // Each call creates a SessionScope for one process, bound to the given lifetime and built on
      // this builder.
      builder.Treat<SessionsController.SessionScopeFactory>()
        .AsInstance((processInfo, lifetime) => { return new SessionScope(lifetime, builder, processInfo); });
      builder.Treat<ISessionsController>()
        .As<SessionsController>();
      // The facade and the events interface both resolve to the same SessionsControllerEvents
      // singleton.
      builder.Treat<ISessionsControllerFacade>()
        .As<SessionsControllerEvents>();
      builder.Treat<ISessionsControllerEvents>()
        .As<SessionsControllerEvents>();
      builder.Treat<SessionsControllerEvents>()
        .AsCreated<SessionsControllerEvents>()
        .AsSingleton();
      
            builder.Treat<ICompletionSource>()
              .AsCreated<CompletionSource>()
              .AsSingleton();

      // The Lazy is created once at registration, so the child-process monitor is built on its
      // first use and then shared.
      builder.Treat<SessionsController>()
        .AsCreated<SessionsController>()
        .UsingParameters(
          ForParameter
            .OfType<ITaskScheduler>()
            .UseToken(SchedulerPriorityTokens.SchedulerHighPriorityToken),
          ForParameter
            .OfType<Lazy<IChildProcessesMonitor>>()
            .UseValue(new Lazy<IChildProcessesMonitor>(() => builder.Build<IChildProcessesMonitor>()))
        )
        .AsSingleton();
    }

    /// <summary>
    /// Resolving these services here also creates their singletons before the background work
    /// captures them.
    /// </summary>
    public static void Init([NotNull] this BuildConfigurationCachedScope buildConfigurationScope, string moniker = null)
    {
      var builder = buildConfigurationScope.Builder;
      var actualIssuesService = builder.Build<IActualIssuesService>();
      var issuesExcludeService = builder.Build<IIssuesExcludeService>();
      var suspicionMatcher = builder.Build<ISuspicionMatcherService>();
      var cleaner = builder.Build<IStorageCleaner>();
      var storageStatistics = builder.Build<IStorageStatistics>();
      var lifetime = builder.Build<Lifetime>();
      var dpaSessionController = builder.Build<ISessionsControllerFacade>();

      // Logs storage statistics each time the active subscription count drops to zero, for as long
      // as the scope's lifetime lasts.
      dpaSessionController.ActiveSubscriptionsCount.Filter(count => count == 0)
        .Subscribe(lifetime, _ => storageStatistics.LogStatistics());
      
      var taskScheduler = builder.UsingToken(SchedulerPriorityTokens.SchedulerHighPriorityToken).Build<ITaskScheduler>();
      // Ties the scheduled initialization to the scope's lifetime.
      var asyncLifetime = new AsyncLifetime(lifetime, "Build configuration scope initialization");
      var state = builder.Build<IAsyncDataController<ProcessingState>>();
      var logger = builder.Build<ILogger>();
      // The steps run in order: the statistics snapshot, actual issues, muted issues, storage
      // cleanup, then a second snapshot. If any step throws, the state never reaches Ready.
      taskScheduler.Schedule(asyncLifetime, cancellationToken =>
      {
        storageStatistics.LogStatistics();
        logger.Verbose("LoadActualIssues");
        actualIssuesService.LoadActualIssues(cancellationToken);
        logger.Verbose("LoadMutedIssues");
        issuesExcludeService.LoadMutedIssues(cancellationToken);
        logger.Verbose("Cleanup");
        cleaner.Clean(cancellationToken);
        logger.Verbose("Cleanup finished");
        storageStatistics.LogStatistics();
        logger.Verbose("Initialization finished");
        state.Value = ProcessingState.Ready;
      });
    }
  }
}
