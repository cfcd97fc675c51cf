// Stand-in for the profiler host's viewers of a profiling session started from Rider (JetBrains.ProfilingInstance,
// JetBrains.Profiler.Profile): told of the run before it starts, they report the run's lifetime to the session, keep the
// processes that are not to be profiled apart (told as host alerts, as the cores here cannot refuse to connect), alert
// when no process connects in time, hand the host's errors to the session's errors handler, and close what waits for the
// profiled processes when the last one disconnects. Compiled into Plugins, as they work over 015's session types and 022's
// model; the cores' controller hands the session's commands to the cores.
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.Progress;
using JetBrains.Application.Threading;
using JetBrains.Common.Util;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Profile;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions;
using JetBrains.Rider.Model;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.ProfilingInstance
{
  /// <summary>The executables that must not be profiled (the IDE's own processes).</summary>
  public sealed class CollectionFilesPreventConnection
  {
    private readonly ListOfFilesToPreventConnecting myFiles;

    public CollectionFilesPreventConnection(ListOfFilesToPreventConnecting files) { myFiles = files; }

    public bool Prevents(string executable) =>
      myFiles.FullPaths.Any(path => string.Equals(path, executable, StringComparison.OrdinalIgnoreCase));
  }

  /// <summary>Watches the processes that connect for those not to be profiled, and alerts of each.</summary>
  public sealed class ContinuousUpdatingViewer : ICustomProfilingViewer
  {
    private readonly string myName;
    private readonly CollectionFilesPreventConnection myFilter;

    public ContinuousUpdatingViewer(string name, CollectionFilesPreventConnection filter, double updateIntervalSeconds)
    {
      myName = name;
      myFilter = filter;
    }

    public void BeforeProfilingStarted(Lifetime profilerLifetime, IHostProfileSubscription subscription) =>
      subscription.Connections.ForEachItem(profilerLifetime, (coreLifetime, core) =>
      {
        if (myFilter.Prevents(core.ProfileeProcessInfo.Executable))
          subscription.HostAlert.Fire(new AlertEventArgs($"{myName}: {core.ProfileeProcessInfo.Executable} is not to be profiled", HResults.S_OK));
      });
  }

  /// <summary>Alerts when no process connects to the profiler within the timeout.</summary>
  public sealed class CustomProfilingKillingViewer : ICustomProfilingViewer
  {
    private readonly string myTitle;
    private readonly long myTimeoutMs;

    public CustomProfilingKillingViewer(string title, long timeoutMs)
    {
      myTitle = title;
      myTimeoutMs = timeoutMs;
    }

    public void BeforeProfilingStarted(Lifetime profilerLifetime, IHostProfileSubscription subscription)
    {
      var connected = false;
      subscription.Connections.ForEachItem(profilerLifetime, (_, __) => connected = true);
      System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(myTimeoutMs)).ContinueWith(_ =>
      {
        if (!connected && profilerLifetime.IsAlive)
          subscription.HostAlert.Fire(new AlertEventArgs($"{myTitle}: no process connected in {TimeSpan.FromMilliseconds(myTimeoutMs)}", HResults.COR_PRF_RUNTIME_TOO_OLD_FOR_DEFERRAL));
      });
    }
  }

  /// <summary>The files of the session's snapshots, tracked as the session's controller reports them.</summary>
  public sealed class RiderFileTrackers
  {
    public RiderFileTrackers(ICurrentSessionController sessionController) { SessionController = sessionController; }

    public ICurrentSessionController SessionController { get; }
  }

  /// <summary>What a Rider profiling session's viewers work with.</summary>
  public sealed class ViewersProviderContextRider
  {
    public ViewersProviderContextRider(FileSystemPath sessionFolder, ICurrentSessionController sessionController, RiderFileTrackers fileTrackers,
      ClosableList onProfileeDisconnect, Action<Lifetime> onProfilingLifetimeReady, DotTraceActiveSession session)
    {
      SessionFolder = sessionFolder;
      SessionController = sessionController;
      FileTrackers = fileTrackers;
      OnProfileeDisconnect = onProfileeDisconnect;
      OnProfilingLifetimeReady = onProfilingLifetimeReady;
      Session = session;
    }

    public FileSystemPath SessionFolder { get; }
    public ICurrentSessionController SessionController { get; }
    public RiderFileTrackers FileTrackers { get; }
    public ClosableList OnProfileeDisconnect { get; }
    public Action<Lifetime> OnProfilingLifetimeReady { get; }
    public DotTraceActiveSession Session { get; }
  }

  /// <summary>Gives the session the run's lifetime, the host's errors to its handler, and closes the context's list when the
  /// last profiled process disconnects.</summary>
  public sealed class ViewersProviderAdapterImplRider : ICustomProfilingViewer
  {
    private readonly ISessionErrorsHandler myErrorsHandler;
    private readonly ViewersProviderContextRider myContext;

    public ViewersProviderAdapterImplRider(ISessionErrorsHandler errorsHandler, ViewersProviderContextRider context)
    {
      myErrorsHandler = errorsHandler;
      myContext = context;
    }

    public void BeforeProfilingStarted(Lifetime profilerLifetime, IHostProfileSubscription subscription)
    {
      myContext.OnProfilingLifetimeReady(profilerLifetime);
      subscription.HostAlert.Advise(profilerLifetime, args =>
      {
        if (new MessageInfo(args).Severity == AlertSeverity.Error) myErrorsHandler.FailedProfile(new ApplicationException(args.Message));
      });
      var connected = 0;
      subscription.Connections.ForEachItem(profilerLifetime, (coreLifetime, core) =>
      {
        connected++;
        coreLifetime.OnTermination(() =>
        {
          if (--connected == 0) myContext.OnProfileeDisconnect.Close();
        });
      });
    }
  }

  /// <summary>Commands for the measuring of the run's cores (a viewer of the run), run on the cores the selector picks of
  /// those connected; each core runs its commands in order.</summary>
  public sealed class MeasureProfilerCoresController : ICustomProfilingViewer
  {
    private readonly List<IMeasureCoreHostProfile> myCores = new List<IMeasureCoreHostProfile>();

    public void BeforeProfilingStarted(Lifetime profilerLifetime, IHostProfileSubscription subscription) =>
      subscription.Connections.ForEachItem(profilerLifetime, (coreLifetime, core) =>
      {
        if (!(core is IMeasureCoreHostProfile measured)) return;
        lock (myCores) myCores.Add(measured);
        coreLifetime.OnTermination(() => { lock (myCores) myCores.Remove(measured); });
      });

    public void ExecuteOrQueueCommand(MeasureCoreCommand command) => ExecuteOrQueueCommand(command, cores => cores);

    public void ExecuteOrQueueCommand(MeasureCoreCommand command, Func<IEnumerable<IMeasureCoreHostProfile>, IEnumerable<IMeasureCoreHostProfile>> selector)
    {
      List<IMeasureCoreHostProfile> cores;
      lock (myCores) cores = selector(myCores.ToList()).ToList();
      foreach (var core in cores) core.Execute(command);
    }
  }
}

namespace JetBrains.Profiler.Profile
{
  /// <summary>The profiler's user interface in Rider: the launcher's progress (shown by the frontend's session tab).</summary>
  public sealed class RiderHostUI : IHostUI, ILauncherUI
  {
    private readonly IThreading myThreading;

    public RiderHostUI(IThreading threading) { myThreading = threading; }

    public IProgressIndicator GetProgressor(Lifetime lifetime) => new ProgressIndicator("Profiling");
  }
}
