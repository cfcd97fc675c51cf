/*
 * Starts profiling sessions, either from an explicit configuration or as unit test sessions, and
 * publishes the active session on the registered host. Both start paths create a session folder
 * and tracker, build a results handler, and assemble the same set of custom viewers in Build
 * before handing them to ProfilingInstanceFactory. RegisterSolutionDependencies must run first; it
 * supplies the host and snapshot activator that the start paths and the OpenSnapshot handler read.
 * Each started session gets its own slot in myActiveSessionLifetime. Starting a new one ends the
 * previous session's snapshot-opening subscription and its data-rule registration.
 * CanStartProfiling on the host is switched off while a session's profiling lifetime is alive and
 * back on when it ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.ActionsRevised.Loader;
using JetBrains.Common.Util;
using JetBrains.Common.Util.Shell.Actions;
using JetBrains.Core;
using JetBrains.DotTrace.DataStructures;
using JetBrains.DotTrace.DataStructures.Other;
using JetBrains.DotTrace.DataStructures.Properties.Snapshots;
using JetBrains.DotTrace.DataStructures.resources;
using JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.dotTrace.Ide.Core.UnitTesting.Core.UnitTestRunner;
using JetBrains.DotTrace.Ide.Rider.Actions;
using JetBrains.DotTrace.Ide.Rider.Helpers.Actions;
using JetBrains.DotTrace.Ide.Rider.ShellComponents;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.ProfilingSessions.Annotations;
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions;
using JetBrains.Profiler.Windows.Argument;
using JetBrains.Profiler.Windows.HostParameters;
using JetBrains.IDE.UI.Extensions.Properties;
using JetBrains.ProfilingInstance;
using JetBrains.Rd.Tasks;
using JetBrains.ReSharper.Host.Features.Components;
using JetBrains.Rider.Model;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local
{
  [ShellComponent]
  public class RiderSessionLauncher : IUnitTestSessionLauncher
  {
    /// <summary>
    /// The same id names the session's snapshot list and the key under which
    /// RiderControllerDataRulesProvider registers its data rules, which ties context-menu lookups
    /// to the artefact map.
    /// </summary>
    public const string ControllerSnapshotsId = "ControllerSnapshotList";

    [NotNull] private readonly DotTraceSessionProfilingViewers myDotTraceSessionViewers;
    private readonly ProfilingInstanceFactory myProfilingInstanceFactory;
    [NotNull] private readonly ISessionErrorsHandler myErrorsHandler;
    [NotNull] private readonly ListOfFilesToPreventConnecting myListOfFilesToPreventConnecting;
    [NotNull] private readonly IThreading myThreading;
    [NotNull] private readonly CurrentSessionTrackerBuilder myCurrentSessionTrackerBuilder;
    [NotNull] private readonly ShellRdDispatcher myDispatcher;
    [NotNull] private readonly IActionDefs myActionDefs;
    private readonly RiderControllerDataRulesProvider myDataRulesController;
    /// <summary>
    /// Each Next call terminates the lifetime handed out by the previous call, so only the most
    /// recently published session keeps its subscriptions.
    /// </summary>
    private readonly SequentialLifetimes myActiveSessionLifetime;

    /// <summary>
    /// Null whenever no solution is registered; the OpenSnapshot handler uses ?. so that requests
    /// arriving then are dropped.
    /// </summary>
    private ISnapshotActivator myCurrentSnapshotActivator;

    private RiderDotTraceHost myCurrentHost;

    public RiderSessionLauncher(
      Lifetime lifetime,
      [NotNull] DotTraceSessionProfilingViewers dotTraceSessionViewers,
      [NotNull] ProfilingInstanceFactory profilingInstanceFactory,
      [NotNull] ISessionErrorsHandler errorsHandler,
      [NotNull] ListOfFilesToPreventConnecting listOfFilesToPreventConnecting,
      [NotNull] IThreading threading,
      [NotNull] CurrentSessionTrackerBuilder currentSessionTrackerBuilder,
      [NotNull] ShellRdDispatcher dispatcher,
      [NotNull] IActionDefs actionDefs,
      [NotNull] ShellDataRulesProvider dataRules)
    {
      myDotTraceSessionViewers =
        dotTraceSessionViewers ?? throw new ArgumentNullException(nameof(dotTraceSessionViewers));
      myProfilingInstanceFactory = profilingInstanceFactory ?? throw new ArgumentNullException(nameof(profilingInstanceFactory));
      myErrorsHandler = errorsHandler ?? throw new ArgumentNullException(nameof(errorsHandler));
      myListOfFilesToPreventConnecting =
        listOfFilesToPreventConnecting ?? throw new ArgumentNullException(nameof(listOfFilesToPreventConnecting));
      myThreading = threading ?? throw new ArgumentNullException(nameof(threading));
      myCurrentSessionTrackerBuilder = currentSessionTrackerBuilder ?? throw new ArgumentNullException(nameof(currentSessionTrackerBuilder));
      myDispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
      myActionDefs = actionDefs;

      myActiveSessionLifetime = new SequentialLifetimes(lifetime);
      myDataRulesController = new RiderControllerDataRulesProvider(dataRules);
    }


    /// <summary>
    /// Because Build is an iterator, none of the viewers exist until AsArray enumerates them inside
    /// the try block. A failure while constructing them is therefore logged, reported and returned
    /// as a faulted task, just like a failure while starting.
    /// </summary>
    public RdTask<Unit> StartNewSession(ProfileConfiguration configuration, RiderDotTraceHost host)
    {
      var sessionFolder = myDotTraceSessionViewers.CreateSessionFolder();
      var coreController = this.myCurrentSessionTrackerBuilder.Build(sessionFolder);
      var sessionController = new CoreEventsControlled(coreController, configuration);
      var session = new RiderControllerActiveSession(UIResources.ProfilingApiMessage, myActionDefs);
      session.Source.WaitingForText.Value = GetWaitingForText(configuration);

      // This definition is not parented. The callback below ties it to the profiling lifetime,
      // which ends the results handler when profiling ends.
      var definition = Lifetime.Define();
      var sessionDataHandler = BuildSessionDataHandler(definition.Lifetime, sessionController);
      var customViewers = this.Build(session, sessionFolder, sessionController, sessionDataHandler, lt =>
      {
        lt.OnTermination(definition);
        ProfilingStarting(host, lt);
      });
      try
      {
        myProfilingInstanceFactory.StartProfile(configuration, customViewers.AsArray());
        sessionController.StartNewSession();
        ProfilingStarted(host, session);
        return RdTask<Unit>.Successful(Unit.Instance);
      }
      catch (Exception exception)
      {
        Logger.LogExceptionSilently(exception);
        myErrorsHandler.FailedProfile(exception);
        return RdTask<Unit>.Faulted(exception);
      }
    }

    /// <summary>
    /// The viewers are yielded in this order: a file tracker with a zero interval, the results and
    /// errors adapter, the profiling controller, the cores controller, a killing viewer and the
    /// viewers provider adapter. The side effects, such as BindToController and the command
    /// subscriptions, happen only during enumeration, so enumerating twice would create and bind a
    /// second controller.
    /// </summary>
    [NotNull]
    private IEnumerable<ICustomProfilingViewer> Build(
      RiderControllerActiveSession session,
      FileSystemPath sessionFolder,
      ICurrentSessionController sessionController,
      IProfilerResultsHandler sessionDataHandler,
      [CanBeNull] Action<Lifetime> onProfilingLifetimeReady)
    {
      yield return new ContinuousUpdatingViewer(UIResources.Snapshot.Files,
        new CollectionFilesPreventConnection(myListOfFilesToPreventConnecting),
        0.MsToSec());
      var logKeeper = new LogKeeper();
      yield return myDotTraceSessionViewers.CustomViewerToHandlersAdapter(session.Lifetime, sessionDataHandler,
        myDotTraceSessionViewers.ErrorsHandler(session.Lifetime, logKeeper, sessionFolder));
      var controller = new RiderProfilingController(session.Source, sessionController, logKeeper, myThreading, myDispatcher);
      myDataRulesController.BindToController(controller);
      yield return controller;
      // The unit test path passes null. The no-op fallback still gives the command subscriptions
      // below a delegate to be appended to.
      var onProfilingLifetimeReadyAction = onProfilingLifetimeReady ?? (lt => lt.OnTermination(() => { }));
      var coresController = new MeasureProfilerCoresController();
      // These run after the caller's action with the same profiling lifetime, so session and
      // per-core commands stop being handled when profiling ends.
      onProfilingLifetimeReadyAction += lt =>
      {
        session.Source.SessionCommand.Advise(lt, command =>
        {
          // Drop and Kill are filtered out here because ToCoreCommand has no case for them and
          // would throw.
          if (command != ProfilerCoreCommand.Drop && command != ProfilerCoreCommand.Kill)
            OnSessionCommandIssued(coresController, controller, ToCoreCommand(command));
        });
        // Per-core commands carry a process id, and only cores whose profilee has that id receive
        // them.
        session.Source.CoreCommand.Advise(lt, command =>
        {
          if (command.Command != ProfilerCoreCommand.Drop && command.Command != ProfilerCoreCommand.Kill)
            ExecuteOrQueueCommandOnSpecificCore(coresController, ToCoreCommand(command.Command), command.Pid);
        });
      };
      yield return coresController;
      // 2.Min().ToMs() gives 120000 milliseconds.
      yield return new CustomProfilingKillingViewer(
        UIResources.Attach.NamedPipeServerTitle, 2.Min().ToMs());

      yield return new ViewersProviderAdapterImplRider(myErrorsHandler,
        new ViewersProviderContextRider(sessionFolder,
          sessionController,
          new RiderFileTrackers(sessionController),
          onProfileeDisconnect: new ClosableList(),
          onProfilingLifetimeReady: onProfilingLifetimeReadyAction,
          session: session.Source));
    }

    /// <summary>
    /// A one-to-one mapping between the two command enums. Any value without a case, including Drop
    /// and Kill, throws ArgumentOutOfRangeException.
    /// </summary>
    private static MeasureCoreCommand ToCoreCommand(ProfilerCoreCommand command)
    {
      switch (command)
      {
        case ProfilerCoreCommand.TakeTimeline:
          return MeasureCoreCommand.TakeTimeline;
        case ProfilerCoreCommand.TakeSnapshot:
          return MeasureCoreCommand.TakeSnapshot;
        case ProfilerCoreCommand.StartNewSession:
          return MeasureCoreCommand.StartNewSession;
        case ProfilerCoreCommand.EndCurrentSession:
          return MeasureCoreCommand.EndCurrentSession;
        case ProfilerCoreCommand.StartSamplingSerivce:
          return MeasureCoreCommand.StartSamplingService;
        case ProfilerCoreCommand.StopSamplingService:
          return MeasureCoreCommand.StopSamplingService;
        case ProfilerCoreCommand.ShowLogForProcess:
          return MeasureCoreCommand.ShowLogForProcess;
        case ProfilerCoreCommand.Detach:
          return MeasureCoreCommand.Detach;
        default:
          throw new ArgumentOutOfRangeException(nameof(command), command, null);
      }
    }

    /// <summary>
    /// The selector runs on whatever cores are connected when the controller executes the command.
    /// For example, with cores for processes 100 and 200 and pid 300, the filtered list is empty
    /// and an ArgumentException is thrown.
    /// </summary>
    private static void ExecuteOrQueueCommandOnSpecificCore(MeasureProfilerCoresController controller, MeasureCoreCommand command, int pid)
    {
      controller.ExecuteOrQueueCommand(command, connectedCores =>
      {
        var coresWithProcessId =
          connectedCores.Where(core => core.ProfileeProcessInfo.ProcessId == pid).ToList();
        if (coresWithProcessId.IsEmpty())
        {
          throw new ArgumentException("No core with Guid [" + pid + "] found in the list", nameof(pid));
        }
        return coresWithProcessId;
      });
    }

    /// <summary>
    /// Blocks the thread that raised the command for one second before acting. For
    /// EndCurrentSession and TakeSnapshot, the controller first receives an emulated close command,
    /// then the command goes to every core with no selector.
    /// </summary>
    private void OnSessionCommandIssued(
      MeasureProfilerCoresController coresController,
      RiderProfilingController riderController,
      MeasureCoreCommand command)
    {
      Thread.Sleep(1000);
      if (command == MeasureCoreCommand.EndCurrentSession || command == MeasureCoreCommand.TakeSnapshot)
      {
        riderController.EmulateCloseProfilerCommand();
      }
      coresController.ExecuteOrQueueCommand(command);
    }

    /// <summary>
    /// Allows a single registration at a time. A null host returns before either bracket, so the
    /// snapshot activator is not stored either.
    /// </summary>
    public void RegisterSolutionDependencies(Lifetime lifetime, RiderDotTraceHost host,
      ISnapshotActivator snapshotActivator)
    {
      if (myCurrentHost != null)
        throw new InvalidOperationException("Host already registered");

      if (host == null)
        return;

      // On termination, CanStartProfiling is disabled and the active session is cleared before the
      // session lifetime ends, which removes the OpenSnapshot subscription and data rules of the
      // last published session.
      lifetime.Bracket(
        () => { myCurrentHost = host; host.RdHost.CanStartProfiling.Value = true; },
        () =>
        {
          myCurrentHost.RdHost.CanStartProfiling.Value = false;
          myCurrentHost.RdHost.ActiveSession.Value = null;
          myActiveSessionLifetime.TerminateCurrent();
          myCurrentHost = null;
        }
      );

      lifetime.Bracket(
        () => myCurrentSnapshotActivator = snapshotActivator,
        () => myCurrentSnapshotActivator = null
      );
    }

    /// <summary>
    /// Prepares everything except the configuration, which the test runner supplies later through
    /// the returned callback. CanStartProfiling stays off from now until subLifetime ends, even if
    /// profiling never starts.
    /// </summary>
    public UnitTestProfileSession StartNewSession(Lifetime launchLifetime)
    {
      var sessionFolder = myDotTraceSessionViewers.CreateSessionFolder();
      var coreController = this.myCurrentSessionTrackerBuilder.Build(sessionFolder);
      var subLifetime = launchLifetime.CreateSubLifetime("StartNewSession");
      var currentSessionController = new LifetimeControlled(launchLifetime, coreController);
      var session = new RiderControllerActiveSession(UIResources.ProfilingTestsMessage, myActionDefs);
      var sessionDataHandler = BuildSessionDataHandler(subLifetime, currentSessionController);
      ProfilingStarting(myCurrentHost, subLifetime);

      return new UnitTestProfileSession(configuration => StartUnitTestsProfiling(subLifetime, session, configuration,
        sessionFolder, currentSessionController, sessionDataHandler,
        () => ProfilingStarted(myCurrentHost, session)));
    }

    /// <summary>
    /// AutoOpenAnyProcess is set on the options before they reach the session controller, and the
    /// returned handler lives for the given lifetime.
    /// </summary>
    private IProfilerResultsHandler BuildSessionDataHandler(
      Lifetime lifetime,
      ICurrentSessionController sessionController)
    {
      var options = new ProfileInstanceOptions();
      options.AutoOpenAnyProcess();
      return this.myDotTraceSessionViewers.SessionController(lifetime, options, sessionController, artefact =>
      {
        myThreading.ExecuteOrQueue("OpenSnapshot", () =>
        {
        });
      });
    }

    /// <summary>
    /// Returns null instead of throwing when starting fails; the exception is logged and reported.
    /// On success, when parentLifetime ends, the host's tool window is activated and every core of
    /// the instance is killed.
    /// </summary>
    [CanBeNull]
    private IMeasureProfilingInstance StartUnitTestsProfiling(
      Lifetime parentLifetime,
      RiderControllerActiveSession session,
      ProfileConfiguration configuration,
      FileSystemPath sessionFolder,
      LifetimeControlled sessionController,
      IProfilerResultsHandler sessionDataHandler,
      Action profilingStarted)
    {
      // The configuration only becomes known here, so it is given to the session controller before
      // the viewers are built and profiling starts.
      sessionController.SetProfileConfiguration(configuration);

      session.Source.WaitingForText.Value = GetWaitingForText(configuration);
      // Passing null means no caller action runs on the profiling lifetime; only the command
      // subscriptions from Build do.
      var customViewers = this.Build(session, sessionFolder, sessionController, sessionDataHandler, null);
      try
      {
        var profilingInstance = myProfilingInstanceFactory.StartProfile(configuration, customViewers.AsArray());
        profilingStarted();
        parentLifetime.OnTermination(() => myCurrentHost.RdHost.ActivateToolWindow(true));
        parentLifetime.OnTermination(() => profilingInstance.KillAllCores());
        return profilingInstance;
      }
      catch (Exception exception)
      {
        Logger.LogExceptionSilently(exception);
        myErrorsHandler.FailedProfile(exception);
        return null;
      }
    }

    /// <summary>
    /// For configuration-started sessions the lifetime is the profiling lifetime; for unit tests it
    /// is the sub-lifetime from StartNewSession.
    /// </summary>
    private void ProfilingStarting(RiderDotTraceHost host, Lifetime lifetime)
    {
      // can't start profiling while we already profiling
      lifetime.Bracket(() => host.RdHost.CanStartProfiling.Value = false,
        () => host.RdHost.CanStartProfiling.Value = true);
    }

    /// <summary>
    /// If the host already shows this session's model, no second slot is opened. Otherwise the
    /// previous session's slot ends, the new session's OpenSnapshot and data rules are bound, and
    /// only then is the session published.
    /// </summary>
    private void ProfilingStarted(RiderDotTraceHost host, RiderControllerActiveSession session)
    {
      if (host.RdHost.ActiveSession.Maybe.ValueOrDefault == session.Source)
      {
        // race condition
        return;
      }
      myActiveSessionLifetime.Next(lt =>
      {
        session.Source.OpenSnapshot.Advise(lt,
          path => myCurrentSnapshotActivator?.Activate(FileSystemPath.Parse(path), SnapshotOpeningScenario.SnapshotListItem));
        myDataRulesController.BindToLifetime(lt);
      });
      host.RdHost.ActiveSession.Value = session.Source;
    }

    /// <summary>
    /// Web configurations are checked first, then the argument type selects the runtime name
    /// inserted into the format. For example, a CoreClrArgument produces the format filled with
    /// ".NET Core", and any other argument type falls back to ".NET Framework".
    /// </summary>
    private static string GetWaitingForText(ProfileConfiguration configuration)
    {
      if (configuration.IsWeb()) return UIResources.WaitingForWeb;

      var waitingFormat = UIResources.WaitingForXRuntime;
      switch (configuration.Argument)
      {
        case CoreClrArgument _: return string.Format(waitingFormat, ".NET Core");
        case UnityArgument _: return string.Format(waitingFormat, "Unity 2018.3 (or later)");
        case MonoArgument _: return string.Format(waitingFormat, "Mono");
      }

      return string.Format(waitingFormat, ".NET Framework");
    }

    /// <summary>
    /// Connects a profiling controller's snapshot ids to shell data rules. The controller fills the
    /// id map, and the shell resolves the ids through GetDataRules while a session lifetime is
    /// bound.
    /// </summary>
    private class RiderControllerDataRulesProvider
    {
      private readonly ShellDataRulesProvider myDataRules;

      private readonly IdMap<IRecentSnapshot> myIdMap = new IdMap<IRecentSnapshot>();

      public IdMap<IRecentSnapshot> ArtefactMap => myIdMap;

      public RiderControllerDataRulesProvider(ShellDataRulesProvider dataRules)
      {
        this.myDataRules = dataRules;
      }

      public void BindToController([NotNull] RiderProfilingController controller)
      {
        controller.BindDataRuleArtefactsTo(ArtefactMap);
      }

      public void BindToLifetime(Lifetime lt)
      {
        myDataRules.RegisterDataRuleProvider(lt, ControllerSnapshotsId, GetDataRules);
      }

      /// <summary>
      /// Ids missing from the map are skipped, and exactly one rule is always produced, possibly
      /// with an empty list. For example, ids "a" and "b" with only "a" mapped give one rule
      /// holding one snapshot.
      /// </summary>
      private IEnumerable<IDataRule> GetDataRules(List<string> ids)
      {
        var snapshots = new List<IRecentSnapshot>();
        foreach (var id in ids)
          if (myIdMap.TryGetNode(id, out var snapshot))
            snapshots.Add(snapshot);

        yield return DefaultDataRules.CreateDataRule(DotTraceIdeDataConstants.Snapshots, snapshots.ToIReadOnlyList());
      }
    }

    /// <summary>
    /// Pairs the model exposed to the host with a lifetime that Build uses for the results adapter
    /// and the error handler.
    /// </summary>
    private class RiderControllerActiveSession
    {
      public readonly Lifetime Lifetime;
      [NotNull] public readonly DotTraceActiveSession Source;

      public RiderControllerActiveSession(string apiOrTestMessage, IActionDefs actionDefs)
      {
        Source = new DotTraceActiveSession(apiOrTestMessage, ControllerSnapshotsId,
          actionDefs.GetActionId<RiderControllerSnapshotListContextMenu>());
        var lifetimeDefinition = new LifetimeDefinition();
        Lifetime = lifetimeDefinition.Lifetime;
        // The IsAlive check makes repeated terminate requests harmless: only the first one
        // disposes the definition, and every request returns its argument unchanged.
        Source.TerminateSession.Set(@void =>
        {
          if (lifetimeDefinition.Lifetime.IsAlive) lifetimeDefinition.Dispose();
          return @void;
        });
      }
    }
  }
}
