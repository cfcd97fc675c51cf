/*
 * Receives profiler events for a Unity coverage run and passes them on to the connected client
 * through the Rd service model. Every event that reaches the model is re-queued on the scheduler
 * it was given, and each queued action first checks the model's Connected value at the moment it
 * runs. Log and alert events are dropped when no client is connected. A finished snapshot is
 * deleted through the coverage snapshot manager instead. When profiling finishes, the handler asks
 * the host to shut down.
 */
using System;
using JetBrains.Collections.Viewable;
using JetBrains.velriRo.DataAccess.SnapshotCore.Dal.Interface;
using JetBrains.velriRo.Shared.VelriRoHost;
using JetBrains.velriRo.UnityService.RdModel.Host;
using JetBrains.ProfilingInstance;
using JetBrains.Profiler.Configuration.Options;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.Identities;
using JetBrains.Profiler.Profile;
using JetBrains.Profiler.Profile.Bridge;
using JetBrains.Profiler.Snapshot.Interface.Storage;
using JetBrains.Rd.Tasks;
using JetBrains.Util;
using JetBrains.Util.Logging;
using AlertEventArgs = JetBrains.Profiler.Profile.AlertEventArgs;

namespace JetBrains.velriRo.UnityService {
  internal class UnityCoverageResultsHandler : IProfilerResultsHandler {
    private static readonly ILogger ourLogger = Logger.GetLogger("UnityCoverageResultsHandler");
    private readonly IVelriRoHost myHost;

    /// <summary>
    /// The snapshot manager is resolved from the host's container once, here. The program passes in
    /// the same dispatcher it gives the Rd protocol, so queued work runs on the protocol's queue.
    /// </summary>
    public UnityCoverageResultsHandler(
      IVelriRoHost host, VelriRoUnityServiceModel serviceModel,
      IScheduler scheduler) {
      myHost = host;
      myCoverageSnapshotManager = host.GetContainer().GetComponent<ICoverageSnapshotManager>();
      myServiceModel = serviceModel;
      myScheduler = scheduler;
    }

    public void OnHostAlert(AlertEventArgs args) {
      ourLogger.Verbose("HostAlert event received ({0}): {1}", args.Severity, args.Message);
      OnAlert(args.Message, args.Severity);
    }

    /// <summary>
    /// The process id and executable are not used; core alerts take the same path as host alerts.
    /// </summary>
    public void OnCoreAlert(AlertEventArgs args, int processId, string executable) {
      ourLogger.Verbose("CoreAlert event received ({0}): {1}", args.Severity, args.Message);
      OnAlert(args.Message, args.Severity);
    }

    /// <summary>
    /// Nothing happens when a core connects; the client only hears about log files, snapshots and
    /// alerts.
    /// </summary>
    public void OnCoreConnected(CoreIdentity coreIdentity, ProfileeProcessInfo profileeProcessInfo) {
    }

    public void OnLogDone(LogDoneEventArgs args, ProfileeProcessInfo processInfo) {
      ourLogger.Verbose("LogDone event received (source={0}): {1}", args.LogSource, args.LogFile);
      myScheduler.Queue(
        () => {
          ourLogger.Verbose("Processing log file: {0}", args.LogFile);
          try {
            // Maybe.ValueOrDefault gives false while Connected has no value yet, so an action that
            // runs before any client has connected counts as disconnected.
            var isModelConnected = myServiceModel.Connected.Maybe.ValueOrDefault;
            if (!isModelConnected)
              return;

            myServiceModel.LogDone(args.LogFile.FullPath);
            ourLogger.Verbose("Log file passed to Rider: {0}", args.LogFile);
          }
          catch (Exception e) {
            // The exception is caught and logged here, so it never leaves the queued action.
            ourLogger.Error(e, "Failed to process log file: {0}", args.LogFile);
          }
        }
      );
    }

    public void OnSnapshotDone(SnapshotDoneEventArgs args, ProfileeProcessInfo processInfo) {
      ourLogger.Verbose("SnapshotDone event received: {0}", args.IndexFile);
      myScheduler.Queue(
        () => {
          ourLogger.Verbose("Processing coverage snapshot: {0}", args.IndexFile);
          try {
            var isModelConnected = myServiceModel.Connected.Maybe.ValueOrDefault;
            // The check happens when the action runs, not when the event arrived, so a client lost
            // in between still leads to deletion.
            if (isModelConnected) {
              // Pass coverage snapshot to Rider
              myServiceModel.SnapshotDone(args.IndexFile.FullPath);
              ourLogger.Verbose("Coverage snapshot passed to Rider: {0}", args.IndexFile);
            }
            else {
              // Delete coverage snapshot if connection to Rider is broken 
              myCoverageSnapshotManager.TryDelete(new FileSystemStorageDescriptor(args.IndexFile));
              ourLogger.Verbose("Coverage snapshot deleted: {0}", args.IndexFile);
            }
          }
          catch (Exception e) {
            ourLogger.Error(e, "Failed to process coverage snapshot: {0}", args.IndexFile);
          }
        }
      );
    }

    /// <summary>
    /// The exit code getter is not read. Just like the Unity process exiting in the main program,
    /// this only requests host shutdown.
    /// </summary>
    public void OnProfilingFinished(ExitCodeGetter exitCodeGetter) {
      ourLogger.Verbose("ProfilingFinished event received");
      myHost.RequestShutdown();
    }

    #region Implementation

    private readonly ICoverageSnapshotManager myCoverageSnapshotManager;
    private readonly VelriRoUnityServiceModel myServiceModel;
    private readonly IScheduler myScheduler;

    /// <summary>
    /// Both alert entry points end up here. The message and severity are captured in the closure
    /// before the action is queued.
    /// </summary>
    private void OnAlert(string message, AlertSeverity severity) {
      myScheduler.Queue(
        () => {
          ourLogger.Verbose("Processing alert event ({0}): {1}", severity, message);
          try {
            var isModelConnected = myServiceModel.Connected.Maybe.ValueOrDefault;
            if (!isModelConnected)
              return;

            // Only AlertSeverity.Error maps to an error on the model; every other severity value
            // is sent as a Warning.
            var serviceModelSeverity = severity == AlertSeverity.Error
              ? AlertEventSeverity.Error
              : AlertEventSeverity.Warning;
            myServiceModel.Alert(new RdModel.Host.AlertEventArgs(message, serviceModelSeverity));
            ourLogger.Verbose("Alert event passed to Rider");
          }
          catch (Exception e) {
            ourLogger.Error(e, "Failed to process alert event");
          }
        }
      );
    }

    #endregion
  }
}
