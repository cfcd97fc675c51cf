/*
 * Runs the Unity coverage service from start to end. It reads a JSON config file named by the
 * ConfigFile argument, starts an Rd server for the client and launches the Unity editor under
 * coverage. It then writes a connection file, named after the Unity process id, that holds this
 * service's pid and port. Every step hangs on one lifetime, whose termination callbacks delete the
 * config and connection files and unsubscribe from the process exit event. The main thread then
 * runs the host's message loop until shutdown is requested.
 */
using System;
using System.Diagnostics;
using System.IO;
using JetBrains.Application.Hosting;
using JetBrains.Application.Progress;
using JetBrains.Application.Threading;
using JetBrains.Common.Util;
using JetBrains.velriRo.Shared.ConsoleTools;
using JetBrains.velriRo.Shared.VelriRoHost;
using JetBrains.velriRo.Shared.RiderPlugin;
using JetBrains.velriRo.UnityService.Parameters;
using static JetBrains.Interop.WinApi.Constants;
using JetBrains.Lifetimes;
using JetBrains.Platform.RdFramework.Impl;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.Util.Logging;
using Newtonsoft.Json;
using Thread=System.Threading.Thread;

namespace JetBrains.velriRo.UnityService {
  internal static class UnityServiceProgram {
    private const string EntryPointName = "Unity Coverage Service";

    [STAThread]
    public static void Main(string[] args) {
      // Subscribing here, in a method that uses none of the plugin types, puts the resolver in
      // place before MainImpl's body is compiled and needs them.
      AppDomain.CurrentDomain.AssemblyResolve += RiderPluginAssemblyResolver.Resolve;

      MainImpl(args);
    }

    [STAThread]
    private static void MainImpl(string[] args) {
      JetThreadApartment.STAThread();

      Console.WriteLine(ConsoleGreeting.GetGreeting(EntryPointName));
      Console.WriteLine(ConsoleGreeting.Copyright);

      IHostCommandLine commandLine = new HostCommandLine(
        FileSystemUtil.GetCurrentDirectory(), args);
      UnityServiceLoggerInitializer.Initialize(EntryPointName, commandLine);

      var logger = Logger.GetLogger("Main");
      try {
        // Termination callbacks registered on this lifetime run when the using block ends, early
        // returns included.
        using (var lifetimeDefinition = new TransientLifetime("MainImpl")) {
          lifetimeDefinition.Instance.OnTermination(() => ILoggerEx.Info(logger, "Unity coverage service stopped"));

          var isDebugMode = commandLine.IsKeyDefined("DebugMode");
          if (isDebugMode) {
            if (PlatformUtil.IsRunningUnderWindows) {
              System.Diagnostics.Debugger.Launch();
            }
            else {
              // Default Unity editor liveness timeout is 2 minutes. Wait for 1 minute to attach a debugger.
              Thread.Sleep(60_000);
            }
          }

          // A missing argument gives an empty path, which the next check reports.
          var configFile = FileSystemPath.TryParse(commandLine.TryGetKeyValue("ConfigFile"));
          if (configFile.IsEmpty) {
            ILoggerEx.Error(logger, "Missing argument: {0}", "ConfigFile");
            return;
          }

          if (!configFile.ExistsFile) {
            ILoggerEx.Error(logger, "Config file not found: {0}", configFile);
            return;
          }
          // This is registered before reading, so the config file is removed even if
          // deserialization throws.
          lifetimeDefinition.Instance.OnTermination(
            () => {
              if (configFile.ExistsFile)
                configFile.DeleteFile();
            }
          );

          var configParameters = configFile.ReadTextStream(
            reader => {
              var serializer = new JsonSerializer();
              return serializer.Deserialize<UnityServiceConfigParameters>(new JsonTextReader(reader));
            });
          // The file is deleted right after reading; the termination callback then finds no file
          // and does nothing.
          configFile.DeleteFile();

          var connectionsFolderPath = FileSystemPath.Parse(configParameters.ConnectionsFolderPath);
          ILoggerEx.Info(logger, "Connections folder path: {0}", connectionsFolderPath);
          if (!connectionsFolderPath.ExistsDirectory)
            connectionsFolderPath.CreateDirectory();

          ILoggerEx.Info(logger, "Creating shell components...");
          var host = VelriRoHostFactory.CreateSimpleHost(lifetimeDefinition);

          // This one dispatcher is shared by the Rd protocol and the results handler, so protocol
          // traffic and handler work run on the same queue.
          var scheduler = new PriorityRdDispatcher(host.GetContainer().GetComponent<IShellLocks>());
          var serviceModel = RdProtocolStarter.StartService(lifetimeDefinition, scheduler, out var port);
          ILoggerEx.Info(logger, "Ready to accept clients on port {0}", port);

          ILoggerEx.Info(logger, "Starting Unity with coverage analysis: \"{0}\" \"{1}\"",
            configParameters.UnityPath, configParameters.UnityArgs);

          var coverageResultsHandler = new UnityCoverageResultsHandler(host, serviceModel, scheduler);
          var profilingInstance = UnityCoverageStarter.StartCoverage(configParameters, host, coverageResultsHandler);

          // The Unity editor should be running as soon as the profiling instance was returned
          if (!profilingInstance.ProcessId.HasValue) {
            ILoggerEx.Error(logger, "Unity processId is unknown");
            return;
          }

          var unityProcess = Process.GetProcessById(profilingInstance.ProcessId.Value);
          // Exited is only raised when EnableRaisingEvents is true.
          unityProcess.EnableRaisingEvents = true;
          // Bracket subscribes now and unsubscribes when the lifetime terminates.
          lifetimeDefinition.Instance.Bracket(
            () => unityProcess.Exited += UnityProcessOnExited,
            () => unityProcess.Exited -= UnityProcessOnExited);

          // Since we cannot detect process liveness, detect a normal exit by a process exit notification 
          void UnityProcessOnExited(object sender, EventArgs eventArgs) {
            ILoggerEx.Info(logger, "Unity process has exited");
            host.RequestShutdown();
          }

          // This check runs after subscribing: an exit before the subscription is caught here, and
          // an exit after it raises Exited.
          if (unityProcess.HasExited) {
            ILoggerEx.Error(logger, "Unity process has exited immediately after the start");
            return;
          }

          // The file name is the Unity pid, for example 12345, while its content holds this
          // service's pid and port, for example "6789,52301".
          var connectionFile = connectionsFolderPath.CombineWithShortName(profilingInstance.ProcessId.ToString());
          lifetimeDefinition.Instance.OnTermination(
            () => {
              if (!connectionFile.ExistsFile)
                return;
              ILoggerEx.Info(logger, "Deleting connection file: {0}", connectionFile.Name);
              connectionFile.DeleteFile();
            }
          );

          ILoggerEx.Info(logger, "Writing connection file: Unity pid={0}, port={1}", profilingInstance.ProcessId, port);
          ConnectionFileWriter.WriteConnectionFile(connectionFile, port);
          // Keep the connection file open while Unity process is running
          lifetimeDefinition.Instance.OnTermination(
            connectionFile.OpenFileHandle(FileMode.Open, FileAccess.Read, FileShare.Read,
              FileFlagsAndAttributes.FILE_ATTRIBUTE_NORMAL));

          // Check the exiting unity process with a pump message loop
          ILoggerEx.Info(logger, "Waiting for Unity process to exit");
          // Blocks until host shutdown is requested; leaving the using block then terminates the
          // lifetime and runs the cleanup callbacks.
          host.RunMessageLoop();
        }
      }
      catch (Exception e) {
        // Exceptions from the whole run, including the lifetime's disposal, end here, and Main
        // then returns normally.
        logger.LogExceptionSilently(e);
        ILoggerEx.Info(logger, "Unity coverage service has been abnormally stopped due to an error: {0}", e.Message);
      }
    }
  }
}
