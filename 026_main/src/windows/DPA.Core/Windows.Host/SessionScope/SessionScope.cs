/*
 * Per-session dependency scope for one profiled process. It registers that session's inspector,
 * inspections, streaming storage and data provider, call-stack resolvers and monitors in a child
 * Armature builder, and exposes them through IEtwSession and ISession. The components behind the
 * property getters are registered as singletons, so repeated reads return the same instance. The
 * session record is persisted through ISuspicionCache during construction, which fixes Id and Info
 * before Start is called. Start begins streaming and Abort schedules shutdown; both paths lead to
 * a single EvSessionFinished notification.
 */
using System;
using System.Collections.Generic;
using Armature;
using Armature.Core;
using Armature.Core.UnitMatchers;
using Armature.Core.UnitSequenceMatcher;
using DPA.Plugin.Assembler;
using DPA.Plugin.Dal;
using DPA.Plugin.Implementation;
using DPA.Plugin.Implementation.Events;
using DPA.Plugin.Implementation.Inspector;
using DPA.Plugin.Implementation.Inspector.Inspections;
using DPA.Plugin.Implementation.SuspicionFilterService;
using DPA.Plugin.Interfaces;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using DPA.Plugin.Model.Runtime;
using JetBrains.Annotations;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Common.Util.Tasks;
using JetBrains.Lifetimes;
using JetBrains.Util;
using SessionInfo = DPA.Plugin.Model.SessionInfo;

namespace DPA.Plugin.Assembler
{
  public class SessionScope : StandardScope, IEtwSession, ISession
  {
    /// <summary>
    /// Makes RaiseSessionFinished fire the event at most once, whether processing reaches Ready
    /// first or Abort runs first.
    /// </summary>
    private bool mySessionFinishedRaised;

    public SessionScope(
      Lifetime lifetime,
      [NotNull] Builder parentBuilder,
      ProcessInfo processInfo)
      : base(lifetime, parentBuilder)
    {
      Builder.Treat<IDpaSessionStatistics>()
        .AsCreated<DpaSessionStatistics>()
        .AsSingleton();
      Builder.Treat<ProcessInfo>()
        .AsInstance(processInfo);

      Builder.Treat<IInspector>()
        .AsCreated<Inspector>()
        .AsSingleton();

      Builder.Treat<ISuspicionFilterService>()
        .AsCreated<SuspicionFilterService>()
        .AsSingleton();

      Builder.Treat<IStreamingStorage>()
        .AsCreated<StreamingStorage>()
        .AsSingleton();

      // The provider's two scheduler parameters are bound by inject-point name. Header reading
      // gets the high-priority scheduler token and data processing gets the low-priority one.
      Builder.Treat<IStreamingDataProvider>()
        .AsCreated<StreamingDataProvider>()
        .UsingParameters(
          ForParameter.WithInjectPoint("HeaderReadScheduler")
            .UseToken(SchedulerPriorityTokens.SchedulerHighPriorityToken),
          ForParameter.WithInjectPoint("DataProcessingScheduler")
            .UseToken(SchedulerPriorityTokens.SchedulerLowPriorityToken))
        .AsSingleton();

      Builder.Treat<IEtwEventsProvider>()
        .AsCreated<EtwEventsProvider>()
        .AsSingleton();

      Builder.Treat<IDetacher>()
        .AsCreated<Detacher>()
        .AsSingleton();

      Builder.Treat<ISessionModules>()
        .AsCreated<SessionModules>()
        .AsSingleton();

      Builder.Treat<IStackframeResolver>()
        .AsCreated<StackframeResolver>()
        .AsSingleton();

      Builder.Treat<CallstackForest>()
        .AsIs()
        .AsSingleton();
      Builder.Treat<AccurateCallStackResolver>()
        .AsIs()
        .AsSingleton();
      Builder.Treat<StatisticsCallstackResolver>()
        .AsIs()
        .AsSingleton();
      // The resolver is chosen the first time it is built. With no ResolveTreeThreshold
      // configured, the accurate resolver is used. Otherwise the statistics resolver is built with
      // the threshold value as an argument. Because the result is a singleton, later threshold
      // changes do not switch it.
      Builder.Treat<ICallstackResolver>()
        .AsCreatedWith(() =>
        {
          var configProvider = Builder.Build<IInspectingRelevanceThreshold>();
          return configProvider.ResolveTreeThreshold == null
                       ? (ICallstackResolver)Builder.Build<AccurateCallStackResolver>()
                       : (ICallstackResolver)Builder.Build<StatisticsCallstackResolver>(configProvider.ResolveTreeThreshold.Value);
        })
        .AsSingleton();

      // Info has to be set before SessionId is registered. The id is read from the SessionInfo
      // returned by PersistSession, not from the one created locally.
      var sessionInfo = CreateSessionInfo(processInfo);
      Builder.Treat<SessionInfo>()
        .AsInstance(Info = sessionInfo);
      Builder.Treat<SessionId>()
        .AsInstance(Id = Builder.Build<SessionInfo>().Id);

      Builder.Treat<ClosureInspection>()
        .AsIs()
        .AsSingleton();
      Builder.Treat<LohInspection>()
        .AsIs()
        .AsSingleton();
      Builder.Treat<TopSohInspection>()
        .AsIs()
        .AsSingleton();
      // The three inspections are resolved as their own singletons and gathered into one list,
      // which is also cached, so every consumer of ICollection<IInspection> shares the same
      // instances.
      Builder.Treat<ICollection<IInspection>>()
        .AsCreatedWith(() => new List<IInspection>
        {
          Builder.Build<ClosureInspection>(),
          Builder.Build<LohInspection>(),
          Builder.Build<TopSohInspection>(),
        })
        .AsSingleton();

      // The disable monitor implementation is picked by the current platform when the scope is
      // constructed.
      if (PlatformUtil.IsRunningUnderWindows)      
        Builder.Treat<IDisableMonitor>()
          .AsCreated<WindowsDisableMonitor>()
          .AsSingleton();
      else
        Builder.Treat<IDisableMonitor>()
          .AsCreated<LinuxDisableMonitor>()
          .AsSingleton();    
    }

    private SessionInfo CreateSessionInfo(ProcessInfo processInfo)
    {
      var sessionInfo = new SessionInfo(processInfo.ExePath, DateTime.UtcNow);
      sessionInfo = Builder.Build<ISuspicionCache>().PersistSession(sessionInfo);
      return sessionInfo;
    }

    public void Start()
    {
      // Waits for the processing state to become Ready and then raises the finished event once.
      Builder
        .Build<ISuspicionFilterService>()
        .ProcessingState
        .SubscribeFirst(
          Lifetime.Eternal,
          it => it == ProcessingState.Ready,
          _ => RaiseSessionFinished());

      var lifetime = Builder.Build<Lifetime>();
      // TryExecute skips StartProcessing if the scope lifetime has already terminated.
      lifetime.TryExecute(() => StreamingDataProvider.StartProcessing(), false);
    }

    public void Abort()
    {
      var scopeLifetime = Builder.Build<Lifetime>();
      // The finished event is raised asynchronously on the low-priority scheduler, under an
      // AsyncLifetime nested in the scope lifetime. Nothing is scheduled if the scope has already
      // ended.
      scopeLifetime.TryExecute(() =>
      {
        var asyncLifetime = new AsyncLifetime(scopeLifetime, $"Session (id:{Id}) abort");
        Builder.UsingToken(SchedulerPriorityTokens.SchedulerLowPriorityToken)
          .Build<ITaskScheduler>()
          .Schedule(asyncLifetime, _ => RaiseSessionFinished());
      }, false);
    }

    private void RaiseSessionFinished()
    {
      if (mySessionFinishedRaised) return;
      mySessionFinishedRaised = true;
      EvSessionFinished?.Invoke();
    }

    public IStreamingDataProvider StreamingDataProvider =>
      Builder.Build<IStreamingDataProvider>();

    public ISessionModules Modules =>
      Builder.Build<ISessionModules>();

    public JetBrains.DataFlow.ISignal<Suspicion> OnSuspicion =>
      Builder.Build<ISuspicionFilterService>().OnSuspicion;

    public event Action EvSessionFinished;

    public SessionId Id { get; }

    public SessionInfo Info { get; }

    public IDetacher Detacher => Builder.Build<IDetacher>();

    public IDisableMonitor DisableMonitor =>
      Builder.Build<IDisableMonitor>();

    public IStreamingStorage StreamingStorage =>
      Builder.Build<IStreamingStorage>();
  }
}
