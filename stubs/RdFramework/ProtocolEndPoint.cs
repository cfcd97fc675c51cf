// Stand-in for JetBrains.Platform.RdFramework.ExternalProcess: the start of a process that the IDE runs and talks to over
// Rd. It connects to the port where the IDE listens on this machine, binds the process's model on the process's own
// dispatcher and runs that dispatcher until terminated; the process ends with the IDE process whose id the given
// environment variable holds.
using System;
using System.Net;
using JetBrains.Collections.Viewable;
using JetBrains.Lifetimes;
using JetBrains.Rd;
using JetBrains.Rd.Impl;
using JetBrains.Util;

namespace JetBrains.Platform.RdFramework.ExternalProcess
{
  public abstract class ProtocolEndPoint<TModel, TDispatcher> : MarshalByRefObject where TDispatcher : IScheduler
  {
    private readonly string myParentProcessPidVariable;
    private LifetimeDefinition myLifetimeDefinition;

    protected ProtocolEndPoint(string parentProcessPidVariable)
    {
      myParentProcessPidVariable = parentProcessPidVariable;
      Logger = JetBrains.Util.Logging.Logger.GetLogger(GetType());
    }

    protected ILogger Logger { get; }

    protected abstract string ProtocolName { get; }

    /// <summary>The end point lives as long as its application domain.</summary>
    public override object InitializeLifetimeService() => null;

    /// <summary>Connects to the IDE on the port; the debug flags name a file to log to. Returns once terminated.</summary>
    public void Start(string port, string debugFlags)
    {
      using (myLifetimeDefinition = new LifetimeDefinition())
      {
        var lifetime = myLifetimeDefinition.Lifetime;
        InitLogger(lifetime, debugFlags);
        ProcessWatchdog.StartWatchdogForPidEnvironmentVariable(myParentProcessPidVariable);
        var dispatcher = InitDispatcher(lifetime, Logger);
        var wire = new SocketWire.Client(lifetime, dispatcher, new IPEndPoint(IPAddress.Loopback, int.Parse(port)), ProtocolName);
        var protocol = new Protocol(ProtocolName, new Serializers(), new Identities(IdKind.Client), dispatcher, wire, lifetime);
        dispatcher.Queue(() => OnDispatcherStarted(lifetime, InitModel(lifetime, protocol)));
        Run(lifetime, dispatcher);
      }
    }

    protected abstract void InitLogger(Lifetime lifetime, string path);

    protected abstract TModel InitModel(Lifetime lifetime, Protocol protocol);

    protected abstract TDispatcher InitDispatcher(Lifetime lifetime, ILogger logger);

    /// <summary>Runs the dispatcher until the lifetime ends.</summary>
    protected abstract void Run(Lifetime lifetime, TDispatcher dispatcher);

    protected virtual void OnDispatcherStarted(Lifetime lifetime, TModel protocolModel)
    {
    }

    /// <summary>Ends the protocol's lifetime, and with it the dispatcher's run.</summary>
    protected void Terminate() => myLifetimeDefinition.Terminate();
  }
}
