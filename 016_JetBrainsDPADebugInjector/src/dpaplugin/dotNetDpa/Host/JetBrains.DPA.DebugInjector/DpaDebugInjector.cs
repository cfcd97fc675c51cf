/*
 * Attaches a DPA profiler to the process being debugged once the debugger reports the target as
 * ready. Start checks the worker options, creates a controller, and then registers a TargetReady
 * handler. That handler reads the process id and calls CreateClrSession with it, the backend pid
 * and the handle. With an EventPipe controller the attach runs on a background task that lifetime
 * termination waits on; otherwise it runs inside the handler.
 */
using System;
using System.Threading.Tasks;
using Autofac;
using DPA.Plugin.DpaCollector;
using DPA.Plugin.DpaCollector.EventPipe;
using JetBrains.Debugger.Worker;
using JetBrains.Diagnostics;
using JetBrains.Lifetimes;
using JetBrains.Util;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client;
using Mono.Debugging.Client.Events;
using Mono.Debugging.Win32;

namespace JetBrains.DPA.DebugInjector
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class DpaDebugInjector : IStartable
  {
    private Task mySessionStartTask;
    private Lifetime Lifetime { get; }
    private IDebuggerSession Session { get; }
    private DebuggerWorkerOptions Options { get; }
    private ILogger Logger { get; }
    
    public DpaDebugInjector(Lifetime lifetime,
      IDebuggerSession session,
      DebuggerWorkerOptions options,
      ILogger logger)
    {
      Lifetime = lifetime;
      Session = session;
      Options = options;
      Logger = logger;
    }
	  
	  public void Start()
	  {
	    Logger.Verbose("DPA DebugInjector ctor");
		// Setup is skipped when the handle or backend pid is zero, or when debugging is remote.
		if (Options.Handle == 0 || Options.BackendPid == 0 || Options.RemoteDebug)
		  return;

		var controller = Logger.Catch(
		  () => DpaControllerUtil.CreateDpaController(Lifetime));
		// A null controller stops setup with a warning, and no handler is registered.
		if (controller == null)
		{
      Logger.Warn("Can't create {0}", nameof(IDpaController));
		  return;
		}

        Session.TargetReady += (sender, args) =>
        {
          Logger.Info(string.Format("The process has been started via debugger (IsAttach: ${0}), attaching DPA profiler.", Session.AttachedToProcess));
          Logger.Catch(() =>
          {
            long? pid = Session.GetProcessInfo().Id;
            // Without a known process id there is nothing to attach to, so the handler returns.
            if (!pid.HasValue)
              return;
            
            Logger.Verbose("Process pid {2:N0}, MMS Handle {0:N0}, backend pid {1:N0}.", Options.Handle, Options.BackendPid, pid);

            Action sessionStarter = () =>
            {
              // The final flag is true when the debugger attached to an existing process or
              // EventPipe is supported.
              controller.CreateClrSession(Lifetime, (int)pid.Value, Options.BackendPid, Options.Handle,
                Session.AttachedToProcess || DpaControllerUtil.IsEventPipeSupported);
              Logger.Verbose("DPA profiler attached");
            };

            // Attaching is blocking operation. Don't block UI.
            if (controller is DpaEventPipeController)
            {
              mySessionStartTask = Task.Run(sessionStarter, Lifetime);
              // Waiting here keeps lifetime termination from finishing while the attach is still
              // running.
              Lifetime.OnTermination(() => mySessionStartTask.Wait());
            }
            else
              sessionStarter();

          });
        };

        Lifetime.OnTermination(() => Logger.Verbose("DPA DebugInjector terminating."));
	  }
  }
}
