/*
 * Starts an external coverage service that runs the Unity editor, connects to it, and forwards the
 * results it reports. StartUnityCoverageService writes the editor path, arguments, connections
 * folder and filters to a temporary JSON config, then launches the service executable that sits
 * beside this assembly. EnsureUnityCoverageServiceIsConnected later looks for the connection file
 * the service leaves in the connections folder, named by the editor's process id. It then opens a
 * socket client to the port named in that file and publishes the resulting model in a shared
 * property. AdviseOnCoverageResults and the disconnection signal both watch that property, so they
 * follow each new model as it is set.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Application;
using JetBrains.Application.BuildScript;
using JetBrains.Application.Processes;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Collections.Viewable;
using JetBrains.DataFlow;
using JetBrains.Diagnostics;
using JetBrains.velriRo.UnityService.Parameters;
using JetBrains.velriRo.UnityService.RdModel.Client;
using JetBrains.Lifetimes;
using JetBrains.Platform.RdFramework.Impl;
using JetBrains.ProjectModel;
using JetBrains.Profiler.Profile;
using JetBrains.Rd;
using JetBrains.Rd.Impl;
using static JetBrains.Rd.Impl.SocketWire;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.velriRo.RiderPlugin.Backend.UnitTesting.UnityPlugin
{
  [SolutionComponent]
  internal class RiderUnityCoverageController : IRiderUnityCoverageController
  {
    /// <summary>
    /// The service executable is expected in the same directory as this assembly.
    /// </summary>
    private static readonly string ourUnityServicePath =
      (typeof(RiderUnityCoverageController).Assembly.GetPath().Directory / "JetBrains.velriRo.UnityService.exe").FullPath;

    /// <summary>
    /// Number of seconds EnsureUnityCoverageServiceIsConnected waits for the protocol to bind
    /// before it fails with a TimeoutException.
    /// </summary>
    private const int WaitForConnectionTimeoutSec = 10;

    private readonly Lifetime myLifetime;
    private readonly ILogger myLogger;
    private readonly IRiderUnityFiltersProvider myUnityFiltersProvider;
    private readonly IShellProcessStartInfoPatcher myProcessStartInfoPatcher;
    private readonly IShellLocks myShellLocks;
    /// <summary>
    /// The host folder plus UnityCoverage/ServiceConnections. It is passed to the service in its
    /// config and is searched for connection files named by editor process id.
    /// </summary>
    private readonly FileSystemPath myUnityCoverageServiceConnectionsFolder;

    /// <summary>
    /// Holds the model of the current connection and stays null until the first connection. Readers
    /// use WhenNotNull, so they are advised again for each new model.
    /// </summary>
    private readonly IProperty<VelriRoUnityServiceModel> myUnityCoverageServiceModel;

    /// <summary>
    /// Tail of a chain of connection attempts. Each call appends to it under the lock, so attempts
    /// run one after another. It starts as a completed false task so that the first call has
    /// something to continue from.
    /// </summary>
    private Task<bool> myUnityCoverageServiceConnectionTask;
    private readonly object myUnityCoverageServiceConnectionSync = new object();

    public RiderUnityCoverageController(Lifetime lifetime,
      ILogger logger,
      IApplicationHost applicationHost,
      IRiderUnityFiltersProvider unityFiltersProvider,
      IShellProcessStartInfoPatcher processStartInfoPatcher,
      IShellLocks shellLocks)
    {
      myLifetime = lifetime;
      myLogger = logger;
      myUnityFiltersProvider = unityFiltersProvider;
      myProcessStartInfoPatcher = processStartInfoPatcher;
      myShellLocks = shellLocks;
      myUnityCoverageServiceConnectionsFolder = applicationHost
        .GetHostFolder()
        .Combine("UnityCoverage")
        .Combine("ServiceConnections");
      myUnityCoverageServiceModel =
        new Property<VelriRoUnityServiceModel>(lifetime, $"{nameof(RiderUnityCoverageController)}.UnityCoverageServiceModel");
      myUnityCoverageServiceConnectionTask = Task.FromResult(false);

      UnityCoverageServiceDisconnected = new SimpleSignal(lifetime,
        $"{nameof(RiderUnityCoverageController)}.{nameof(UnityCoverageServiceDisconnected)}");
      // For each model that appears, UnityCoverageServiceDisconnected fires whenever that model's
      // IsBound changes to false.
      myUnityCoverageServiceModel.WhenNotNull(lifetime, (lt, model) =>
      {
        model.IsBoundProperty.Change.Advise(lt, bound =>
        {
          if (!bound)
            UnityCoverageServiceDisconnected.Fire();
        });
      });
    }

    public void StartUnityCoverageService(string unityPath, string args)
    {
      myLogger.Verbose("Starting Unity Coverage Service: " + unityPath + " " + args);

      // Path.GetTempFileName creates an empty file. The config is written into it, and its path is
      // the only thing passed to the service on the command line.
      var serviceConfigFilePath = FileSystemPath.Parse(Path.GetTempFileName());
      try
      {
        var serviceConfigParameters = new UnityServiceConfigParameters
        {
          UnityPath = unityPath,
          UnityArgs = args,
          ConnectionsFolderPath = myUnityCoverageServiceConnectionsFolder.FullPath,
          CoverageFilters = myUnityFiltersProvider.GetCoverageFilters(),
          AttributeFilters = myUnityFiltersProvider.GetAttributeFilters()
        };
        UnityServiceConfigFileWriter.Write(serviceConfigFilePath, serviceConfigParameters);

        var unityServiceProcessStartInfo = new ProcessStartInfo
        {
          FileName = ourUnityServicePath,
          Arguments = UnityServiceProcessArgumentsBuilder.Build(serviceConfigFilePath, false, LoggingLevel.VERBOSE),
          CreateNoWindow = true,
          UseShellExecute = false
        };

        // Runs the service on the internal runtime with the environment changes from
        // CreateUnityServiceEnvVarsMutator applied.
        var runtime = JetProcessRuntimeRequest.CreateInternalRuntime(CreateUnityServiceEnvVarsMutator(), false);
        // The patcher adapts the start info to that runtime. GetPatchedInfoOrThrow turns a failed
        // patch into an exception, which the catch below handles.
        var startInfo = myProcessStartInfoPatcher
          .Patch(JetProcessStartInfo.CopyFrom(unityServiceProcessStartInfo), runtime)
          .GetPatchedInfoOrThrow()
          .ToProcessStartInfo();
        
        var unityServiceProcess = new Process
        {
          StartInfo = startInfo
        };
        // The process handle is not kept here; the connection step later finds the process again
        // by the pid in the connection file.
        unityServiceProcess.Start();

        myLogger.Verbose("Unity Coverage Service started");
      }
      catch (Exception ex)
      {
        // Failures in writing, patching or starting are logged rather than rethrown, and the temp
        // config is removed. CatchIgnore keeps a failed delete from raising.
        myLogger.Error(ex, "Failed to start Unity Coverage Service");
        myLogger.CatchIgnore(() =>
        {
          serviceConfigFilePath.DeleteFile();
        });
      }
    }

    /// <summary>
    /// Copies the log-directory and RIDER_PLUGIN_ADDITIONAL_PROBING_PATHS variables from this
    /// process into the service's environment, so the service sees the same values.
    /// </summary>
    private static EnvironmentVariableMutator CreateUnityServiceEnvVarsMutator()
    {
      var jetlogsDirEnvVar =
        EnvironmentVariableMutator.Set(Logger.JETLOGS_DIRECTORY_ENV_VARIABLE,
          Environment.GetEnvironmentVariable(Logger.JETLOGS_DIRECTORY_ENV_VARIABLE));
      var additionalProbingPathsEnvVar =
        EnvironmentVariableMutator.Set("RIDER_PLUGIN_ADDITIONAL_PROBING_PATHS",
          Environment.GetEnvironmentVariable("RIDER_PLUGIN_ADDITIONAL_PROBING_PATHS"));
      return EnvironmentVariableMutator.Sequence(jetlogsDirEnvVar, additionalProbingPathsEnvVar);
    }

    /// <summary>
    /// Returns a task that results in true when a connected model is available. It results in false
    /// when the editor with this process id has no connection file yet. It faults when the file is
    /// malformed, when the service process is not found, or when binding times out.
    /// </summary>
    public Task<bool> EnsureUnityCoverageServiceIsConnected(Lifetime lifetime, int unityEditorProcessId)
    {
      lock (myUnityCoverageServiceConnectionSync)
      {
        // Each attempt continues from the previous one whatever that one's outcome, on the guarded
        // main-thread scheduler. Unwrap flattens the nested task so that callers get a plain
        // Task<bool>.
        myUnityCoverageServiceConnectionTask =
          myUnityCoverageServiceConnectionTask.ContinueWith(_ =>
            {
              var model = myUnityCoverageServiceModel.Value;
              // An existing model is reused only while it is still bound and reports Connected;
              // otherwise a new connection is built.
              if (model != null && model.IsBound && model.Connected.Value)
              {
                return Task.FromResult(true);
              }

              return myShellLocks.Tasks.StartNew(myLifetime, Scheduling.MainGuard, () =>
              {
                // The service names each connection file by the editor's process id; for example,
                // editor pid 4321 maps to ServiceConnections/4321.
                var connectionsFilePath = myUnityCoverageServiceConnectionsFolder / unityEditorProcessId.ToString();
                if (!connectionsFilePath.ExistsFile)
                {
                  return Task.FromResult(false);
                }

                if (!ConnectionFileReader.TryReadConnectionFile(connectionsFilePath, out var unityServicePid,
                  out var unityServicePort))
                {
                  return Task.FromException<bool>(
                    new Exception($"Invalid Unity Coverage Service connection file: {connectionsFilePath}"));
                }

                Process unityServiceProcess;
                try
                {
                  unityServiceProcess = Process.GetProcessById(unityServicePid);
                  // Must be set before the Exited handler below can be raised when the service
                  // process ends.
                  unityServiceProcess.EnableRaisingEvents = true;
                }
                catch (Exception ex)
                {
                  return Task.FromException<bool>(new Exception("Unity Coverage Service process is not running", ex));
                }

                // The connection lifetime is rooted in Eternal rather than in the caller's
                // lifetime, so it outlives this request. Within this code, only the Exited handler
                // terminates it.
                var connectionLifetimeDef = Lifetime.Define(Lifetime.Eternal);
                var dispatcher = new RdDispatcher(myShellLocks);
                var wire = new Client(connectionLifetimeDef.Lifetime, dispatcher, unityServicePort,
                  "Unity Coverage Service Client");
                var serializers = new Serializers(connectionLifetimeDef.Lifetime, null);
                var protocol = new Protocol("VelriRoUnityServiceClient", serializers, new Identities(IdKind.Client),
                  dispatcher, wire, connectionLifetimeDef.Lifetime);
                // The wait lifetime is nested in the caller's lifetime and ends as soon as the
                // wait task completes in any way. Ending it cancels both the timeout and the
                // IsBound subscription.
                var waitForConnectionLifetimeDef = Lifetime.Define(lifetime);
                var waitForConnectionTaskCs = new TaskCompletionSource<bool>();
                waitForConnectionTaskCs.Task.ContinueWith(t =>
                {
                  waitForConnectionLifetimeDef.Terminate();
                }, CancellationToken.None);

                // Model publication and the subscriptions run on the protocol's scheduler.
                protocol.Scheduler.Queue(() =>
                {
                  // Publishes a model attached to this protocol for the connection lifetime.
                  // Readers of the property, including the constructor's disconnection watcher,
                  // see it from here on.
                  myUnityCoverageServiceModel.Set(connectionLifetimeDef.Lifetime, protocol);
                  var serviceModel = myUnityCoverageServiceModel.Value;
                  // ReSharper disable once AssignNullToNotNullAttribute
                  unityServiceProcess.Exited += (sender, args) => { connectionLifetimeDef.Terminate(); };

                  // Fails the wait after WaitForConnectionTimeoutSec unless the wait lifetime has
                  // already ended. TrySetException has no effect if the task already has a result.
                  myShellLocks.LifetimedExecute(waitForConnectionLifetimeDef.Lifetime, () =>
                  {
                    var timeoutException = new TimeoutException(
                      $"Failed to connect to Unity Coverage Service within timeout ({WaitForConnectionTimeoutSec} sec)");
                    waitForConnectionTaskCs.TrySetException(timeoutException);
                  }, TimeSpan.FromSeconds(WaitForConnectionTimeoutSec));

                  // Completes the wait with true on the first change to bound; changes to false
                  // are skipped.
                  serviceModel.IsBoundProperty.Change.WhenTrue(waitForConnectionLifetimeDef.Lifetime, connected =>
                  {
                    if (!connected)
                      return false;
                    
                    waitForConnectionTaskCs.TrySetResult(true);
                    return true;
                  });
                });

                // Returned before binding has happened, so the outer chain stays pending until
                // binding succeeds, the timeout fires or the caller's lifetime ends.
                return waitForConnectionTaskCs.Task;
              });
            }, myLifetime, TaskContinuationOptions.None, myShellLocks.Tasks.GuardedMainThreadScheduler)
            .Unwrap();
        return myUnityCoverageServiceConnectionTask;
      }
    }

    public ISimpleSignal UnityCoverageServiceDisconnected { get; }

    public void AdviseOnCoverageResults(Lifetime lifetime, IRiderUnityCoverageResultsHandler coverageResultsHandler)
    {
      // Advised again for every new model, so results from a reconnected service still reach the
      // handler until the given lifetime ends.
      myUnityCoverageServiceModel.WhenNotNull(lifetime, (lt, model) =>
      {
        model.SnapshotDone.Advise(lt, s =>
        {
          var indexFile = FileSystemPath.TryParse(s);
          // A path that does not exist is logged and dropped, so the handler receives only files
          // that existed when the event arrived.
          if (!indexFile.ExistsFile)
          {
            myLogger.Warn(
              "SnapshotDone event received from Unity Coverage Service " +
              $"but snapshot index file doesn't exist: {indexFile}");
            return;
          }

          // The handler runs on the main thread, bounded by the component lifetime.
          myShellLocks.Tasks.StartNew(myLifetime, Scheduling.MainGuard, () => { coverageResultsHandler.OnSnapshotDone(indexFile); });
        });
        model.LogDone.Advise(lt, s =>
        {
          var logFile = FileSystemPath.TryParse(s);
          if (!logFile.ExistsFile)
          {
            myLogger.Warn(
              $"LogDone event received from Unity Coverage Service but log file doesn't exist: {logFile}");
            return;
          }

          myShellLocks.Tasks.StartNew(myLifetime, Scheduling.MainGuard, () => { coverageResultsHandler.OnLogDone(logFile); });
        });
        model.Alert.Advise(lt, args =>
        {
          // Fatal and Warning map directly, and any other severity is reported as Error.
          var severity = args.Severity == AlertEventSeverity.Fatal
            ? AlertSeverity.Fatal
            : args.Severity == AlertEventSeverity.Warning ? AlertSeverity.WARNING : AlertSeverity.Error;
          // Unlike snapshots and logs, alerts are passed to the handler without switching to the
          // main thread.
          coverageResultsHandler.OnAlert(args.Message, severity);
        });
      });
    }
  }
}
