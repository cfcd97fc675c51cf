/*
 * Mirrors profiler host events into a Rider model session: a list of profiled processes and a list
 * of snapshot entries, each with a status the frontend shows. BeforeProfilingStarted must run
 * first. It creates the connection, selected-core and download-event helpers on the profiler
 * lifetime, subscribes every handler and starts a one-second duration timer, and the other
 * handlers read the fields it sets. Processes are added when a core connects, and their status
 * follows core state changes and download events. A snapshot entry starts as a Waiting placeholder
 * when a core enters SnapshotDone or a download begins, and is filled with path, size and artefact
 * id once the session controller reports the snapshot. Drop and Kill commands remove the entries
 * of active cores. When the lifetime ends, each entry is marked Success or Purged depending on
 * whether its file exists.
 */
using System;
using System.Linq;
using JetBrains.Application.Progress;
using JetBrains.Application.Threading;
using JetBrains.Common.Util.DataPipes;
using JetBrains.IDE.UI.Extensions.Properties;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.Profile;
using JetBrains.Profiler.ProfilingSessions.Core;
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Profiler.Snapshot.Storage;
using JetBrains.ProfilingInstance;
using JetBrains.ReSharper.Host.Features.Components;
using JetBrains.Rider.Model;
using JetBrains.Util;
using JetBrains.Util.Logging;


namespace JetBrains.DotTrace.Ide.Rider
{
    /*
     * This Class encapsulates the logic for profiling (getting notified for profiler session events).
     * To get things done, CoreEvents objects are consumed and then we route them to the Rider ides via the model
     */
    public class RiderProfilingController : ICustomProfilingViewer
    {
        /// <summary>
        /// These three helpers are created in BeforeProfilingStarted and are null until then, so no
        /// handler that uses them may run before that call.
        /// </summary>
        private ConnectionsManager myConnections;
        private SelectedCoreContainer myCurrentCore;
        private SnapshotsDownloadEvents myOperations;
        /// <summary>
        /// Session data is set from SessionCreated, or read from the controller in OnCoreAdded if
        /// that event has not fired yet; while it is null, PresentableAppName falls back to the raw
        /// process name.
        /// </summary>
        private SessionData mySessionDataW;

        private readonly ILogger myLogger = Logger.GetLogger<RiderProfilingController>();
        private readonly LogKeeper myLogKeeper;

        private readonly IThreading myThreading;

        private readonly DotTraceActiveSession mySession;

        private readonly ICurrentSessionController mySessionController;

        private readonly ShellRdDispatcher myDispatcher;
        private IHostProfileSubscription myhostProfileSubscription;

        /// <summary>
        /// Holds the pid of the last core hit by a Drop or Kill command, or -1 for none. A later
        /// non-snapshot state of that core reports Dropped instead of Working. Entering
        /// SnapshotDone resets it to -1. Only one pid is held, so a session-wide drop leaves the
        /// last active core's pid here.
        /// </summary>
        int pidForStatusResetAfterDrop = -1;
        /// <summary>
        /// Set by BindDataRuleArtefactsTo; OnSnapshotDoneImpl uses it whenever it receives an
        /// artefact, so it must be bound before any snapshot completes.
        /// </summary>
        private IdMap<IRecentSnapshot> myIdMap;

        public RiderProfilingController(DotTraceActiveSession session,
            ICurrentSessionController sessionController, LogKeeper logger, IThreading threading, ShellRdDispatcher dispatcher)
        {
            myThreading = threading;
            mySession = session;
            mySessionController = sessionController;
            myLogKeeper = logger;
            myDispatcher = dispatcher;
        }

        public void BindDataRuleArtefactsTo(IdMap<IRecentSnapshot> map)
        {
            myIdMap = map;
        }

        /// <summary>
        /// Caches whether the subscription supports closing by detach; OnCoreStateChanged also
        /// requires the core itself to allow it.
        /// </summary>
        bool IsDetachPossible { set; get; }

        /// <summary>
        /// Every subscription here is tied to profilerLt, so all handlers, the command listeners
        /// and the timer stop together when profiling ends.
        /// </summary>
        public void BeforeProfilingStarted(Lifetime profilerLt, IHostProfileSubscription hostProfileSubscription)
        {
            myConnections = new ConnectionsManager(profilerLt, myThreading, hostProfileSubscription);

            myConnections.ConnectionAdded += core => { OnCoreAdded(core as IMeasureCoreHostProfile); };
            myConnections.CoreStateChanged += (core, state, newState) =>
            {
                OnCoreStateChanged(core as IMeasureCoreHostProfile, state, newState);
            };
            myConnections.ConnectionRemoved += core => { OnCoreRemoved(core as IMeasureCoreHostProfile); };

            // The pair carries the finished artefact and the profilee process info; only the pid
            // is passed on to find the matching entries.
            mySessionController.SnapshotDone.Advise(profilerLt,
                pair => { OnSnapshotDone(pair.First, pair.Second.ProcessId); });
            mySessionController.SessionCreated.Advise(profilerLt, data => { mySessionDataW = data; });

            // State changes of the selected core arrive here as well as through myConnections, so
            // this path passes false. It then only updates the process status, and cannot issue
            // the kill or create a second placeholder snapshot for the same transition.
            myCurrentCore = new SelectedCoreContainer(myConnections, myThreading);
            myCurrentCore.CurrentCoreStateChanged +=
                (core, state, newState) => OnCoreStateChanged(core as IMeasureCoreHostProfile, state, newState, false);

            // Per-core commands carry a pid; session-wide commands pass -1, which
            // OnCoreCommandSelectDrop treats as every active core.
            mySession.CoreCommand.Advise(profilerLt, command => { OnCoreCommandSelectDrop(command.Command, command.Pid); });
            mySession.SessionCommand.Advise(profilerLt,
                command => { OnCoreCommandSelectDrop(command, -1); });
            
            profilerLt.OnTermination(OnSessionFinished);

            myOperations = new SnapshotsDownloadEvents(profilerLt, hostProfileSubscription);
            myOperations.SnapshotStarted += core => { OnSnapshotDownloadStarted(core as IMeasureCoreHostProfile); };
            myOperations.SnapshotFinished += core => { OnSnapshotDownloadFinished(core as IMeasureCoreHostProfile); };
            myOperations.SnapshotStateChanged += (core, progress) =>
                {
                    OnSnapshotDownloadProgress(core as IMeasureCoreHostProfile, progress);
                };

            // Each logged message becomes a frontend message for its process, flagged as an error
            // only when its severity is Error.
            myLogKeeper.MessageAdded +=
                info => { mySession.ErrorMessages.Add(new RdDotTraceMessage(info.ProcessId, info.Message, info.Severity == AlertSeverity.Error)); };

            // Kill and detach availability come from the close methods the subscription supports;
            // OnCoreAdded and OnCoreStateChanged refresh them later.
            mySession.IsKillPossible.Value = hostProfileSubscription.SupportedCoreCloseWays.Contains(CoreCloseWay.Kill);
            mySession.IsDetachAvailable.Value = IsDetachPossible = hostProfileSubscription.SupportedCoreCloseWays.Contains(CoreCloseWay.Detach);
            mySession.IsUnderAPI.Value = false;

            myhostProfileSubscription = hostProfileSubscription;
            myLogger.Info("--Controller--: [BeforeProfilingStarted] subscription done");
            // Fires every second for as long as profilerLt lives and drives
            // UpdateSnapshotDuration.
            TimerUtil.CreateTimer(profilerLt, TimeSpan.FromSeconds(1), UpdateSnapshotDuration).Start();
        }

        private void OnSessionFinished()
        {
            myLogger.Info("--Controller--: Firing an event [SessionIsFinished]");

            // Each entry is marked Success if its recorded path refers to an existing file,
            // otherwise Purged; the check runs inside the dispatcher action.
            foreach (var snapshot in mySession.SessionSnapshots)
            {
                myDispatcher.Queue(() => { snapshot.Status.Value = 
                        (FileSystemPath.TryParse(snapshot.Path.Value).Exists == FileSystemPath.Existence.File) ?  
                        RdControllerSnapshotStatus.Success : RdControllerSnapshotStatus.Purged; });
            }

            // Once the snapshot statuses are queued, this turns off kill and reports the session
            // as finished, wrapped in CatchSilent.
            myDispatcher.Queue(() =>
                {
                   
                    myLogger.CatchSilent(() =>
                    {
                        mySession.IsKillPossible.Value = false;
                        mySession.SessionIsFinished(true);
                    });
                }
            );
        }

        /// <summary>
        /// Kill with pid -1 takes the session-wide branch of OnCoreCommandSelectDrop and removes
        /// the snapshot entry of every active core.
        /// </summary>
        public void EmulateCloseProfilerCommand()
        {
            myLogger.Info("--Controller--: Entered en emulation mode for DROP command");
            OnCoreCommandSelectDrop(ProfilerCoreCommand.Kill, -1);
        }

        /// <summary>
        /// Registers a connected core as a Working process, named through PresentableAppName, and
        /// refreshes the detach flag from the subscription.
        /// </summary>
        private void OnCoreAdded(IMeasureCoreHostProfile core)
        {
            myLogger.Info("--Controller--: Firing an event OnCoreAdded for core " + core.ProfileeProcessInfo.Executable);
            mySession.IsDetachPossible.Value = IsDetachPossible = myhostProfileSubscription.SupportedCoreCloseWays.Contains(CoreCloseWay.Detach);

            if (mySessionDataW == null)
            {
                mySessionDataW = mySessionController.Data;
            }

            var info = new ConnectionInfoAdapter(core);

            var proc = new RdControllerProcess(info.PId, PresentableAppName(info), info.CommandLine);
            proc.Status.Value = RdControllerProcessStatus.Working;
            mySession.SessionProcesses.Add(proc);
        }

        /// <summary>
        /// If the process was still Queued (a snapshot was requested but never reported), its entry
        /// is completed without a file, artefact or size before the process is marked Success.
        /// </summary>
        private void OnCoreRemoved(IMeasureCoreHostProfile core)
        {
            myLogger.Info("--Controller--: Firing an event OnCoreRemoved for process PID " + core.ProfileeProcessInfo.ProcessId);

            myLogger.CatchSilent(() =>
            {
                var p = getProcess(core.ProfileeProcessInfo.ProcessId);

                if (p.Status.Value == RdControllerProcessStatus.Queued)
                {
                    this.OnSnapshotDoneImpl(core.ProfileeProcessInfo.ProcessId);
                }

                p.Status.Value = RdControllerProcessStatus.Success;
            });
        }

        /// <summary>
        /// This method takes responsibilites for depicting active sessions as DONE after the process was terminated
        /// by taking a snapshot to meet DotTrace Standalone UI representation.
        /// analyzeStatesSwitch flag is added to force active core state change only. The drawback is that
        /// new snapshot is not automatically fetched from corresponding FSPath.
        /// There is a tracker that forces snapshot create  only once during single core switch to snaphot:done state,
        /// otherwise it might be thrown several times because core method is recalled twice after core state is changed
        /// </summary>
        private void OnCoreStateChanged(IMeasureCoreHostProfile core, MeasureCoreHostProfileStates oldState,
            MeasureCoreHostProfileStates newState, bool analyzeStatesSwitch = true)
        {
            myLogger.Info("--Controller--: Firing an event " + newState.ToString() + " (was " + oldState.ToString() + ")");

            // Measure and FatalError share the first branch: Measure maps to Working, FatalError
            // to Error.
            bool snapshotDone = newState.Equals(MeasureCoreHostProfileStates.SnapshotDone);
            bool isError = newState.Equals(MeasureCoreHostProfileStates.Measure) ||
                           newState.Equals(MeasureCoreHostProfileStates.FatalError);
            RdControllerProcessStatus st;

            if (isError)
            {
                myLogger.Info(newState.Equals(MeasureCoreHostProfileStates.Measure) ? "--Controller--: Running under the ProfilingAPI " : "--Controller--: Critical error detected for the core ");

                // A FatalError right after SnapshotDone, on the connections path, is handled like
                // a Kill command for that pid, which removes its snapshot entry and marks the pid
                // as dropped.
                if ((newState.Equals(MeasureCoreHostProfileStates.FatalError) &&
                     oldState.Equals(MeasureCoreHostProfileStates.SnapshotDone)) && analyzeStatesSwitch)
                {
                    this.OnCoreCommandSelectDrop(ProfilerCoreCommand.Kill, core.ProfileeProcessInfo.ProcessId);
                }

                st = newState.Equals(MeasureCoreHostProfileStates.Measure) ? RdControllerProcessStatus.Working : RdControllerProcessStatus.Error;
            }
            else
            {
                // Detach is offered only if the subscription supports it and this core can be
                // closed that way.
                mySession.IsDetachPossible.Value = IsDetachPossible && core.CanClose(CoreCloseWay.Detach);

                // Example: SnapshotLoading→Ready or SnapshotDone→Ready gives Success, any move
                // into SnapshotDone gives Queued, and other states give Working, or Dropped for
                // the remembered pid.
                if (((oldState.Equals(MeasureCoreHostProfileStates.SnapshotLoading) ||
                     oldState.Equals(MeasureCoreHostProfileStates.SnapshotDone)) &&
                     newState.Equals(MeasureCoreHostProfileStates.Ready)))
                {
                    st = RdControllerProcessStatus.Success;
                }
                else
                if (snapshotDone)
                {
                    st = RdControllerProcessStatus.Queued;
                    pidForStatusResetAfterDrop = -1;
                }
                else
                {
                    st = pidForStatusResetAfterDrop == core.ProfileeProcessInfo.ProcessId ? RdControllerProcessStatus.Dropped :
                        RdControllerProcessStatus.Working;
                }
                
                mySession.IsKillPossible.Value = true;
            }

            var process = this.getProcess(core.ProfileeProcessInfo.ProcessId);
            process.Status.Value = st;

            // A placeholder entry is created only on a real transition into SnapshotDone and only
            // from the connections path, so each switch adds one entry.
            if (analyzeStatesSwitch && !oldState.Equals(newState) && snapshotDone)
            {
                this.OnSnapshotVirtualCreate(core.ProfileeProcessInfo);
            }
        }

        /// <summary>
        /// Creates a snapshot according to passed ProfileeProcessInfo object
        /// </summary>
        private void OnSnapshotVirtualCreate(ProfileeProcessInfo processInfo)
        {
            myLogger.Info("++Controller++: Firing an event SnapshotCreated");

            // The display name starts from the executable's file name without its extension.
            var appName = PresentableAppName(FileSystemPath.TryParse(processInfo.Executable).NameWithoutExtension,
                processInfo.CommandLine);

            mySession.SessionSnapshots.Add(CreateSnapshotEntry(processInfo.ProcessId, appName));
        }

        /// <summary>
        /// The UTC timestamp is the start point for the durations counted by
        /// UpdateSnapshotDuration. Size, path and artefact id start empty until OnSnapshotDoneImpl
        /// fills them.
        /// </summary>
        private RdControllerSnapshot CreateSnapshotEntry(int pid, string name)
        {
            RdControllerSnapshot newSnapshot = new RdControllerSnapshot(pid, DateTime.Now.ToUniversalTime(), name);
            newSnapshot.Status.Value = RdControllerSnapshotStatus.Waiting;
            newSnapshot.Duration.Value = 0;
            newSnapshot.Size.Value = newSnapshot.Path.Value = newSnapshot.ArtefactId.Value = "";
            return newSnapshot;
        }

        private void OnSnapshotDone(IRecentSnapshot artefact, int processId)
        {
            // Snapshots for pids the connections manager does not know are ignored.
            if (!this.myConnections.GetCoreGuid(processId).HasValue)
                return;

            // The size text is the index file's length, formatted with the current culture.
            var bytes = SnapshotUtil.GetLength(NullProgressIndicator.Create(), artefact.IndexFilePath);
            var size = JetBrains.Common.Util.Units.FileSizeToStringConverter.Convert(bytes,
                System.Globalization.CultureInfo.CurrentCulture);

            OnSnapshotDoneImpl(processId, artefact.IndexFilePath, artefact, size);
        }

        /// <summary>
        /// Fires an event that a snapshot was completed for the running core.
        /// Creates a new snapshot entry if not created / finds a previous one created during the snapshot read
        /// </summary>
        private void OnSnapshotDoneImpl(int pid, FileSystemPath indexFile = null, IRecentSnapshot artefact = null, string size = "")
        {
            // Called without a file or artefact (from OnCoreRemoved), the entry gets an empty path
            // and an empty artefact id.
            string saveFile = indexFile != null ? indexFile.FullPath : string.Empty;
            myLogger.Info("++Controller++: Firing an event SnapshotDone with file [{0}]", saveFile);

            // Registering the artefact yields the id stored on the entry, so the frontend can
            // refer to the snapshot by it.
            string artId = artefact != null ? myIdMap.AddAndGenerateId(artefact) : string.Empty;

            var snapshot = this.getSnapshot(pid);

            // If no entry was created for this pid earlier, one is made now and named after the
            // process.
            if (snapshot == null)
            {
                var proc = this.getProcess(pid);
                snapshot = CreateSnapshotEntry(pid, proc.Name);
                mySession.SessionSnapshots.Add(snapshot);
            }

            snapshot.Status.Value = RdControllerSnapshotStatus.Success;

            snapshot.Path.Value = saveFile;
            snapshot.Size.Value = size;
            if (artId != null)
            {
                snapshot.ArtefactId.Value = artId;
            }
        }

      

        /// <summary>
        /// Routes the actions from the Run tool window.
        /// There is a specific emulation behaviour for the DROP command to not wait until the core exits.
        /// </summary>
        private void OnCoreCommandSelectDrop(ProfilerCoreCommand command, int pid)
        {
            // Only Drop and Kill act; any other command is ignored.
            if (command == ProfilerCoreCommand.Drop || command == ProfilerCoreCommand.Kill)
            {
                myLogger.Info("--Controller--: Firing an event SnapshotRemoved on DROP for " + (pid != -1 ? "process: coreId = " + pid : "ALL processes (session command)"));
                Lifetime.Using(lt =>
                {
                    // ToSink reads the current process list within a short-lived lifetime, and
                    // only active cores are considered.
                    var corez = myCurrentCore.Processes.ToSink(lt).Value;
                    foreach (var core in corez.Where(c => myCurrentCore.IsActiveCore(c)))
                    {
                        if (pid == -1 || pid == core.PId)
                        {
                            // Removes the pid's most recent snapshot entry and remembers the pid,
                            // so its next non-snapshot state reports Dropped.
                            mySession.SessionSnapshots.Remove(this.getSnapshot(core.PId));
                            pidForStatusResetAfterDrop = core.PId;
                        }
                    }

                });
            }
        }

        /// <summary>
        /// For each active core with an entry, the duration is the whole seconds since the entry's
        /// timestamp. Example: created at 10:00:00 and checked at 10:01:30.9 gives 90, because the
        /// cast drops the fraction.
        /// </summary>
        private void UpdateSnapshotDuration()
        {
            if (myCurrentCore.HaveAnyConnection)
            {
                foreach (var core in myCurrentCore.Processes.GetValue())
                {
                    if (myCurrentCore.IsActiveCore(core))
                    {
                        var ss = this.getSnapshot(core.Core.ProfileeProcessInfo.ProcessId);
                        if (ss != null)
                        {
                            ss.Duration.Value = (long)(DateTime.Now.ToUniversalTime() - ss.Timestamp).TotalSeconds;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tries to find a snapshot for this process. If none is found, creates it;
        /// otherwise sets its downloading status and updates the process status
        /// </summary>
        private void OnSnapshotDownloadStarted(IMeasureCoreHostProfile core)
        {
            // With no entry yet, a placeholder is queued; otherwise the entry becomes Downloading
            // and the process Saving. Both updates run on the dispatcher.
            myLogger.Info("++Controller++: Firing an event OnSnapshotDownloadStarted (state={0}) for core {1}", core.MeasureState.Value, core.ProfileeProcessInfo.Executable);
            var lastSs = this.getSnapshot(core.ProfileeProcessInfo.ProcessId);
            if (lastSs == null)
            {
                myDispatcher.Queue(() =>
                {
                    this.OnSnapshotVirtualCreate(core.ProfileeProcessInfo);
                    return;
                }
                );
            }
            else
            {
                myDispatcher.Queue(() =>
                {
                    lastSs.Status.Value = RdControllerSnapshotStatus.Downloading;
                    this.getProcess(core.ProfileeProcessInfo.ProcessId).Status.Value = RdControllerProcessStatus.Saving;
                });
            }
        }

        private void OnSnapshotDownloadProgress(IMeasureCoreHostProfile core, double _)
        {
            myLogger.Info("  Controller TODO: Fire an event OnSnapshotDownloadProgress (state={0}) for core {1}", core.MeasureState.Value, core.ProfileeProcessInfo.Executable);
        }

        private void OnSnapshotDownloadFinished(IMeasureCoreHostProfile core)
        {
            myLogger.Info("--Controller--: Firing an event OnSnapshotDownloadFinished (state={0}) for core {1}", core.MeasureState.Value, core.ProfileeProcessInfo.Executable);

            // Both lookups happen before queuing, but the state is read inside the action. If the
            // core is still in SnapshotDone, the entry returns to Waiting and the process to
            // Queued; otherwise they become Success and Working.
            var lastSs = this.getSnapshot(core.ProfileeProcessInfo.ProcessId);
            var coref = this.getProcess(core.ProfileeProcessInfo.ProcessId);

            myDispatcher.Queue(() =>
            {
                lastSs.Status.Value = core.MeasureState.Value == MeasureCoreHostProfileStates.SnapshotDone
                    ? RdControllerSnapshotStatus.Waiting
                    : RdControllerSnapshotStatus.Success;
                coref.Status.Value = core.MeasureState.Value == MeasureCoreHostProfileStates.SnapshotDone
                    ? RdControllerProcessStatus.Queued
                    : RdControllerProcessStatus.Working;
            });
        }
       

        private string PresentableAppName(ConnectionInfoAdapter info)
        {
            return PresentableAppName(info.ProcessName, info.CommandLine);
        }

        /// <summary>
        /// Until session data is known, the process name is returned unchanged; after that
        /// ArtefactExtensions builds the name from the name, the session data and the command line.
        /// </summary>
        private string PresentableAppName(string processName, string cmdLine)
        {
            if (mySessionDataW == null)
                return processName;

            return ArtefactExtensions.GetApplicationName(processName, mySessionDataW, cmdLine);

        }

        /// <summary>
        /// Returns the first process with this pid, or null if there is none.
        /// </summary>
        private RdControllerProcess getProcess(int pid)
        {
            return mySession.SessionProcesses.FirstOrDefault(p => p.Pid == pid);
        }

        /// <summary>
        /// Takes the last match, so with several entries for one pid the newest is the one updated
        /// or removed.
        /// </summary>
        private RdControllerSnapshot getSnapshot(int pid)
        {
            return mySession.SessionSnapshots.LastOrDefault(item => item.Pid == pid);
        }

    }
}
