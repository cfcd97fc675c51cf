/*
 * Sets up the solution-level dependency scope: it registers the priority schedulers, registers
 * itself as the factory for per-build-configuration cached and presentation scopes, and adds
 * singleton storage, session and process services, and only then hands itself to the configurator.
 * Presentation scopes wrap the cached scope of their configuration and are passed to the
 * configurator after construction.
 */
using System;
using System.Collections.Generic;
using Armature;
using Armature.Core;
using DPA.Plugin.Dal.Storage;
using DPA.Plugin.Dal.Storage.Impl;
using DPA.Plugin.DpaCollector.Etw;
using DPA.Plugin.Implementation;
using DPA.Plugin.Implementation.Events;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using DPA.Plugin.Interfaces;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Common.Util.Tasks;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;

namespace DPA.Plugin.Assembler
{
  public sealed partial class DpaSolutionScope : StandardScope, IDpaScope,
    IBuildConfigurationSolutionScopeFactory, IBuildConfigurationPresentationScopeFactory
  {
    /// <summary>
    /// Extension point that is called at the end of construction and for each presentation scope
    /// created here.
    /// </summary>
    private readonly IDpaScopeConfigurator myConfigurator;
    /// <summary>
    /// Nested in the same parent lifetime as the base scope's lifetime, but a separate lifetime
    /// from it.
    /// </summary>
    private readonly Lifetime myChildScopesLifetime;

    private readonly Dictionary<BuildConfigurationId, BuildConfigurationCachedScope>
      myBuildConfigurationIdToCachedScopeMap =
        new Dictionary<BuildConfigurationId, BuildConfigurationCachedScope>();


    public DpaSolutionScope(Lifetime lifetime, IDpaScopeConfigurator configurator,
      params Builder[] parentBuilders)
      : base(lifetime.CreateNested().Lifetime, parentBuilders)
    {
      myConfigurator = configurator;
      myChildScopesLifetime = lifetime.CreateNested().Lifetime;

      RegisterSchedulers();
      // Scopes
      Builder.Treat<IBuildConfigurationSolutionScopeFactory>().AsInstance(this);
      Builder.Treat<IBuildConfigurationPresentationScopeFactory>().AsInstance(this);

      // Other components
      Builder.Treat<IStorage>().AsCreated<DPA.Plugin.Dal.Storage.Impl.Storage>().AsSingleton();
      // At solution level the storage scope is the IStorage singleton itself, while
      // build-configuration scopes register their own narrowed IStorageScope.
      Builder.Treat<IStorageScope>().AsCreatedWith(() => Builder.Build<IStorage>());
      Builder.Treat<IIdGenerator>().AsCreated<IdGenerator>().AsSingleton();
      Builder.Treat<IStringStorage>().AsCreated<DPA.Plugin.Dal.Storage.Impl.StringStorage>().AsSingleton();
      // The session controller runs its work on the urgent-priority scheduler.
      Builder.Treat<IDpaSessionController>().AsCreated<DpaSessionController>()
        .UsingParameters(ForParameter.OfType<ITaskScheduler>()
          .UseToken(SchedulerPriorityTokens.SchedulerUrgentPriorityToken))
        .AsSingleton();
      Builder.Treat<IProcessesStorage>().AsCreated<ProcessesStorage>().AsSingleton();
      // The Lazy puts off building the session controller until its Value is first read. It is
      // created once here and shared.
      Builder.Treat<Lazy<IDpaSessionController>>()
        .AsInstance(new Lazy<IDpaSessionController>(() => Builder.Build<IDpaSessionController>()));
      // If the status object invokes this Action, it builds the session controller singleton.
      Builder.Treat<IDpaEtwCollectorStatus>()
        .AsCreated<DpaEtwCollectorStatus>()
        .UsingParameters(new Action(() => { Builder.Build<IDpaSessionController>(); }))
        .AsSingleton();
      Builder.Treat<IProcessesDataProvider>()
        .AsCreated<ProcessesDataProvider>()
        .UsingParameters(ForParameter.OfType<ITaskScheduler>()
          .UseToken(SchedulerPriorityTokens.SchedulerHighPriorityToken))
        .AsSingleton();
      Builder.Treat<IChildProcessesMonitor>()
        .AsCreated<ChildProcessesMonitor>()
        .UsingParameters(ForParameter.OfType<ITaskScheduler>()
          .UseToken(SchedulerPriorityTokens.SchedulerHighPriorityToken))
        .AsSingleton();
      Builder.Treat<IReadonlyCollectionEvents<BuildConfigurationInfo>>();
      // One group instance is created at registration and handed to every component that requests
      // it.
      Builder.Treat<IAsyncDataControllerGroup>()
        .AsInstance(DataProviders.CreateAsyncGroup());
      Builder.Treat<PdbFileNameToSolutionFile>()
        .AsIs()
        .AsSingleton();

      // Runs after all the registrations above, so the configurator works with a fully populated
      // builder.
      myConfigurator.SetupDpaScope(this);


    }


    /// <summary>
    /// All three token-keyed schedulers come from one PrioritySchedulers singleton. The STA
    /// dispatcher is captured from whichever thread constructs this scope.
    /// </summary>
    private void RegisterSchedulers()
    {
      Builder.Treat<PrioritySchedulers>().AsIs().AsSingleton();
      Builder.Treat<ITaskScheduler>(SchedulerPriorityTokens.SchedulerLowPriorityToken)
        .AsCreatedWith<PrioritySchedulers>(schedulers => schedulers.Low);
      Builder.Treat<ITaskScheduler>(SchedulerPriorityTokens.SchedulerHighPriorityToken)
        .AsCreatedWith<PrioritySchedulers>(schedulers => schedulers.High);
      Builder.Treat<ITaskScheduler>(SchedulerPriorityTokens.SchedulerUrgentPriorityToken)
        .AsCreatedWith<PrioritySchedulers>(schedulers => schedulers.Urgent);
      Builder.Treat<IStaThreadDispatcher>().AsInstance(StaThreadDispatcher.GetCurrent());
    }

    private void SetupBuildConfigurationCachedScope(BuildConfigurationCachedScope scope)
    {
      myConfigurator.SetupBuildConfigurationCachedScope(scope);
    }

    private void SetupBuildConfigurationPresentationScope(BuildConfigurationPresentationScope scope)
    {
      myConfigurator.SetupBuildConfigurationPresentationScope(scope);
    }

    public IBuildConfigurationCachedScope GetBuildConfigurationCachedScope(
      BuildConfigurationInfo buildConfigurationInfo)
    {
      return GetOrCreateBuildConfigurationSolutionScopeImpl(buildConfigurationInfo);
    }

    /// <summary>
    /// Wraps the configuration's cached scope in a presentation scope bound to the caller's
    /// lifetime, then lets the configurator set it up. The scope is not returned to the caller.
    /// </summary>
    public void CreateBuildConfigurationPresentationScope(Lifetime lifetime,
      BuildConfigurationInfo buildConfigurationInfo)
    {
      var scope = new BuildConfigurationPresentationScope(lifetime,
        GetOrCreateBuildConfigurationSolutionScopeImpl(buildConfigurationInfo));
      SetupBuildConfigurationPresentationScope(scope);
    }
  }
}
