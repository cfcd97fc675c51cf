/*
 * Runs a small compiled program under a sampling profile in a hosted profiler shell and checks
 * what the session leaves behind. StartProfile and FromTemplate are the shared setup: FromTemplate
 * builds a configuration that runs a given file, and StartProfile wires a session controller, the
 * caller's viewers and the error and snapshot handlers before starting the profile on the host's
 * dispatcher. Each test then subscribes to the controller's SessionFinished and blocks on an event
 * until the session ends, before it inspects the snapshot store, the session folder's files, the
 * recent snapshots list or the events a custom viewer recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using JetBrains.DotTrace.Ide.Rider;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Configurations;
using JetBrains.Profiler.Profile;
using JetBrains.Profiler.ProfilingSessions.Core;
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions;
using JetBrains.Profiler.Windows.Argument;
using JetBrains.Profiler.Windows.Info;
using JetBrains.ProfilingInstance;
using JetBrains.Rider.Model;
using JetBrains.Util;
using Xunit;

namespace Tests.DotTrace
{
  public class ProfilingTests
  {
    /// <summary>
    /// Template id that FromTemplate passes to Templates.First to pick the configuration template
    /// every test here starts from.
    /// </summary>
    private static readonly TemplateId Sampling = new TemplateId(Guid.Parse("770F9402-ABB1-4DDD-A7B6-85FC4C0F4E9E"));

    /// <summary>Starts profiling as the Rider plug-in does (RiderSessionLauncher.StartNewSession), with the viewers given too.</summary>
    private static CoreEventsControlled StartProfile(DotTraceHost host, Lifetime lifetime, ProfileConfiguration configuration,
      Action<IRecentSnapshot> openSnapshot, params ICustomProfilingViewer[] viewers)
    {
      // Set inside the dispatcher lambda and returned once Invoke returns, so the caller gets the
      // controller that lambda built and can subscribe to its SessionFinished.
      CoreEventsControlled controller = null;
      host.Threading.Dispatcher.Invoke("StartProfile", () =>
      {
        var sessionViewers = host.Get<DotTraceSessionProfilingViewers>();
        // Every session gets its own folder; the tests later find it under the store's Temp
        // directory as the single dt_* child.
        var sessionFolder = sessionViewers.CreateSessionFolder();
        controller = new CoreEventsControlled(host.Get<CurrentSessionTrackerBuilder>().Build(sessionFolder), configuration);
        var options = new ProfileInstanceOptions();
        // Lets any process the profile starts be opened, so the profilee's snapshot reaches the
        // openSnapshot callback.
        options.AutoOpenAnyProcess();
        var handlers = sessionViewers.CustomViewerToHandlersAdapter(lifetime,
          sessionViewers.SessionController(lifetime, options, controller, openSnapshot),
          sessionViewers.ErrorsHandler(lifetime, new LogKeeper(), sessionFolder));
        // The caller's viewers come first and the adapter with the session controller and error
        // handler is appended last, so every start has those handlers even when no viewers are
        // passed.
        host.Get<ProfilingInstanceFactory>().StartProfile(configuration, viewers.Append(handlers).ToArray());
        // The session is started only after StartProfile has been handed its viewers.
        controller.StartNewSession();
      });
      return controller;
    }

    private static ProfileConfiguration FromTemplate(string fileName)
    {
      // A new Guid gives each test a configuration id of its own, and the cast requires the
      // template's argument to be a StandaloneArgument, or an InvalidCastException is thrown.
      var configuration = ConfigurationsStore.CreateConfigurationFromTemplate(Templates.First(Sampling), Guid.NewGuid()).Configuration;
      ((StandaloneArgument) configuration.Argument).FileName = fileName;
      return configuration;
    }

    [Fact]
    public void ProfilingAProgramLeavesAFinishedSessionItsSnapshotInTheStoreAndARecentSnapshot()
    {
      using var host = new DotTraceHost();
      using var lifetime = new LifetimeDefinition();
      // The store is read before profiling so the session folder and the snapshot's location can
      // be checked against it afterwards.
      var store = host.Get<ISnapshotsSettingsProvider>().CurrentSnapshotsStore.Value;
      // Loads the recent snapshots collection now so the snapshot the session produces is added to
      // it.
      host.Get<IRecentSnapshotsCollection>().ForceInitialize();
      var opened = new List<IRecentSnapshot>();
      var finished = new ManualResetEventSlim();

      // The opened list collects every snapshot the session hands to the openSnapshot callback;
      // the test expects exactly one.
      var controller = StartProfile(host, lifetime.Lifetime, FromTemplate(host.CompileProfilee()), opened.Add);
      controller.SessionFinished.Advise(lifetime.Lifetime, _ => finished.Set());
      DotTraceHost.Await(finished, "the session's end");

      // Single also asserts there is exactly one session folder, so one run leaves one dt_* folder
      // in Temp.
      var sessionFolder = store.Combine("Temp").GetChildDirectories("dt_*").Single();
      Assert.True(sessionFolder.Combine("Messages.dat").ExistsFile);
      var session = SessionData.LoadSession(host.Threading, sessionFolder);
      Assert.Equal(ApplicationKind.StandaloneApp, session.Configuration.ApplicationKind);
      Assert.Equal(MeasureType.Sampling, session.Configuration.ProfilingOptions.MeasureType);
      Assert.Equal("Profilee", session.Configuration.PresentableAppName);
      // The end time must be set and must not come before the start.
      Assert.True(session.EndSessionTime.Value >= session.StartSessionTime);

      var snapshot = Assert.Single(opened);
      Assert.True(snapshot.IsTemporary);
      // A temporary snapshot's index file sits one folder below the store, so the store is its
      // grandparent directory.
      Assert.Equal(store, snapshot.IndexFilePath.Directory.Directory);
      Assert.True(snapshot.IndexFilePath.ExistsFile);
      Assert.EndsWith("Profilee.dll", snapshot.ProcessName);
      Assert.True(snapshot.ContainsModuleFrom(new HashSet<string> { "Profilee.dll" }));
      Assert.IsType<PerformanceInfo>(snapshot.Configuration.Info);

      // the recent snapshot is there again after a restart, and removing it deletes its files
      host.Restart();
      var snapshots = host.Get<IRecentSnapshotsCollection>();
      var reloaded = new ManualResetEventSlim();
      // The handler is attached before ForceInitialize so the reload's first add is not missed.
      snapshots.Snapshots.AddRemove.Advise(lifetime.Lifetime, _ => reloaded.Set());
      snapshots.ForceInitialize();
      DotTraceHost.Await(reloaded, "the recent snapshots' reload");
      var recent = Assert.Single(snapshots.Snapshots);
      Assert.Equal(snapshot.IndexFilePath, recent.IndexFilePath);
      Assert.Equal(snapshot.Name.Value, recent.Name.Value);

      // Removal runs on the dispatcher; the assertion after it checks that removing the entry also
      // deletes the index file.
      host.Threading.Dispatcher.Invoke("Remove", () => Assert.True(snapshots.TryRemoveSnapshot(recent)));
      Assert.False(recent.IndexFilePath.ExistsFile);
    }

    [Fact]
    public void LiveCoresFollowTheProfiledProcess()
    {
      using var host = new DotTraceHost();
      using var lifetime = new LifetimeDefinition();
      var events = new List<string>();
      var removed = new ManualResetEventSlim();
      // LiveCores records each event name and sets removed when the connection goes, letting the
      // test wait for the core's removal separately from the session's end.
      var live = new LiveCores(host, events, removed);

      var finished = new ManualResetEventSlim();
      SessionData session = null;
      var controller = StartProfile(host, lifetime.Lifetime, FromTemplate(host.CompileProfilee()), _ => { }, live);
      controller.SessionFinished.Advise(lifetime.Lifetime, s =>
      {
        session = s;
        finished.Set();
      });
      // The removal is awaited before the session's end; ProfiledProcesses must then hold only the
      // guid LiveCores captured when the connection was added.
      DotTraceHost.Await(removed, "the core's removal");
      DotTraceHost.Await(finished, "the session's end");
      Assert.Equal(new[] { live.ProcessGuid }, session.ProfiledProcesses);

      host.Threading.Dispatcher.Invoke("Check", () =>
      {
        // Distinct and OrderBy compare the set of events, sorted alphabetically, not their order;
        // the null that a cleared current core produces is dropped by Add, so only the one
        // "current" entry shows up.
        Assert.Equal(new[] { "added", "current Profilee.dll", "finished", "removed", "snapshot finished", "snapshot started", "started" }, events.Distinct().OrderBy(e => e));
        // Order is checked only for the last event: the connection's removal comes after
        // everything else.
        Assert.Equal("removed", events.Last());
        Assert.Equal(0, live.Selected.Count);
        Assert.Null(live.Selected.Current);
      });
    }

    /// <summary>The live cores' view of the Rider plug-in's profiling controller.</summary>
    private sealed class LiveCores : ICustomProfilingViewer
    {
      /// <summary>
      /// Host whose Threading is handed to the connection manager and the selected-core container
      /// built in BeforeProfilingStarted.
      /// </summary>
      private readonly DotTraceHost myHost;
      /// <summary>
      /// Shared with the test, which reads it on the dispatcher; Add locks it because the events
      /// can come from other threads.
      /// </summary>
      private readonly List<string> myEvents;
      private readonly ManualResetEventSlim myRemoved;

      public LiveCores(DotTraceHost host, List<string> events, ManualResetEventSlim removed)
      {
        myHost = host;
        myEvents = events;
        myRemoved = removed;
      }

      /// <summary>
      /// Set only in BeforeProfilingStarted, so it stays null until profiling starts.
      /// </summary>
      public SelectedCoreContainer Selected { get; private set; }
      public Guid ProcessGuid { get; private set; }

      public void BeforeProfilingStarted(Lifetime profilerLifetime, IHostProfileSubscription subscription)
      {
        // All the subscriptions below are bound to profilerLifetime, so they end when the profiler
        // does.
        var connections = new ConnectionsManager(profilerLifetime, myHost.Threading, subscription);
        Selected = new SelectedCoreContainer(connections, myHost.Threading);
        var downloads = new SnapshotsDownloadEvents(profilerLifetime, subscription);
        connections.ProfileStarted += _ => Add("started");
        connections.ProfileFinished += _ => Add("finished");
        connections.ConnectionAdded += core =>
        {
          ProcessGuid = core.CoreIdentity.ProcessGuid;
          Add("added");
        };
        // A null core means no current core; passing null makes Add skip the event, so a cleared
        // selection leaves no entry.
        Selected.CurrentCoreChanged += core => Add(core == null ? null : "current " + new ConnectionInfoAdapter((IMeasureCoreHostProfile) core).ProcessName);
        downloads.SnapshotStarted += _ => Add("snapshot started");
        downloads.SnapshotFinished += _ => Add("snapshot finished");
        connections.ConnectionRemoved += _ =>
        {
          Add("removed");
          myRemoved.Set();
        };
      }

      private void Add(string what)
      {
        // Null is ignored, and the lock keeps handlers firing on different threads from corrupting
        // the shared list.
        if (what != null) lock (myEvents) myEvents.Add(what);
      }
    }

    [Fact]
    public void AProgramWhoseRuntimeNeverConnectsIsReportedInTheSessionMessages()
    {
      using var host = new DotTraceHost();
      using var lifetime = new LifetimeDefinition();
      var finished = new ManualResetEventSlim();
      // A file that is not a .NET program gives the profiler no runtime to connect to, so the
      // session ends without a snapshot.
      var configuration = FromTemplate("/bin/true");

      var controller = StartProfile(host, lifetime.Lifetime, configuration, _ => { });
      controller.SessionFinished.Advise(lifetime.Lifetime, _ => finished.Set());
      DotTraceHost.Await(finished, "the session's end");

      var store = host.Get<ISnapshotsSettingsProvider>().CurrentSnapshotsStore.Value;
      // The session folder's Messages.dat holds the reason the session failed; Single again
      // requires exactly one dt_* folder.
      var messages = File.ReadAllText(store.Combine("Temp").GetChildDirectories("dt_*").Single().Combine("Messages.dat").FullPath);
      Assert.Contains("'Sampling' profiling type is supported only for projects targeting .NET Core 3.1 or later", messages);
      // A failed session adds nothing to the recent snapshots.
      Assert.Empty(host.Get<IRecentSnapshotsCollection>().Snapshots);
    }
  }
}
