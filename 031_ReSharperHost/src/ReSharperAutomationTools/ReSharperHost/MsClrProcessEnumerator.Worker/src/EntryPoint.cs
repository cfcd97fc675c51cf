/*
 * Process entry for the enumerator worker. It picks a log directory and log configuration,
 * installs a handler that logs unhandled exceptions and exits, and starts a watchdog keyed on a
 * parent-pid environment variable. The command-line arguments then select the mode. With none, it
 * starts a master on port 0. With one, it starts a master on that port. With "slave" and a port,
 * it starts a slave. Any other arguments throw.
 */
using System;
using System.Linq;
using JetBrains.Application.BuildScript.Install.Launcher;
using JetBrains.Diagnostics;
using JetBrains.Interop.WinApi;
using JetBrains.Lifetimes;
using JetBrains.ReSharperAutomationTools.ReSharperHost.MsClrProcessEnumerator.Worker.BuildScript;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.ReSharperAutomationTools.ReSharperHost.MsClrProcessEnumerator.Worker
{
  public static class EntryPoint
  {
    public const string ENUMERATOR_PARENT_PROCESS_PID = "ENUMERATOR_PARENT_PROCESS_PID";
    /// <summary>
    /// Exit code used by the unhandled-exception handler below.
    /// </summary>
    public const int ExitCodeOnUnhandledException = 500;

    public static void Main()
    {
      Logger.Catch(() =>
      {
        var logger = Logger.GetLogger<DebuggerProcessAgentMaster>();
        // Skip(1) drops the executable path, leaving only the user arguments.
        var args = Environment.GetCommandLineArgs().Skip(1).ToArray();

        var lifetimeDefinition = Lifetime.Define();

        if (Environment.GetEnvironmentVariable("RESHARPER_HOST_LOG_DIR") == null)
        {
          var productHostLogLocation = CompanySpecificFolderLocations.LocalAppdata / 
                                       "RiderRemoteDebugger" /
                                       JetBrains.Application.BuildScript.GlobalDefines.FullMarketingVersionStringWithoutSpaces /
                                       "Logs" / "MsClrProcessEnumeratorWorker";
          Environment.SetEnvironmentVariable("RESHARPER_HOST_LOG_DIR", productHostLogLocation.FullPath);
        }

        var logConfigPath = FileSystemPath.TryParse(Environment.GetEnvironmentVariable("RESHARPER_LOG_CONF"));
        if (logConfigPath.IsValidAndExistFile())
        {
          LogManager.Instance.Initialize(logConfigPath);
        }
        else
        {
          Logger
            .AttachListener<FileLogEventListener>(lifetimeDefinition.Lifetime,
              () => new FileLogEventListener("{env.RESHARPER_HOST_LOG_DIR}/{pname}_{date}.log", true), "", "file-listener");
        }

        // Non-Exception objects are logged through the format overload. The process then exits
        // with code 500 in either case.
        AppDomain.CurrentDomain.UnhandledException += (sender, eventArgs) =>
        {
          if (eventArgs.ExceptionObject is Exception ex)
            ((ILog) logger).Error(ex, "Unhandled exception");
          else
            ((ILog) logger).Error("Unhandled exception: {0}", eventArgs.ExceptionObject);

          Environment.Exit(ExitCodeOnUnhandledException);
        };

        // Watches the process whose pid is stored in the ENUMERATOR_PARENT_PROCESS_PID variable.
        ProcessWatchdog.StartWatchdogForPidEnvironmentVariable(ENUMERATOR_PARENT_PROCESS_PID);

        try
        {
          if (args.Length == 0)
          {
            var master = new DebuggerProcessAgentMaster(logger, lifetimeDefinition.Lifetime);
            master.Start();
          }
          else if (args.Length == 1)
          {
            // For example, "50271" starts a master on port 50271, while "abc" throws
            // ArgumentException.
            var port = Int32.TryParse(args[0], out var result)
              ? result
              : throw new ArgumentException("Send port must be integer");
            new DebuggerProcessAgentMaster(logger, lifetimeDefinition.Lifetime, port).Start();
          }
          else if (args.Length == 2 && args[0] == "slave")
          {
            var port = Int32.TryParse(args[1], out var result)
              ? result
              : throw new ArgumentException("Port must be integer");
            new DebuggerProcessAgentSlave(logger, lifetimeDefinition.Lifetime, port, ENUMERATOR_PARENT_PROCESS_PID).Start();
          }
          else
          {
            throw new ArgumentException("Invalid command line args");
          }
        }
        catch (Exception ex)
        {
          ((ILog) logger).Error(ex, null);
          // Rethrown after logging so that Logger.Catch still sees the failure.
          throw ;
        }
      });
    }
  }
}
