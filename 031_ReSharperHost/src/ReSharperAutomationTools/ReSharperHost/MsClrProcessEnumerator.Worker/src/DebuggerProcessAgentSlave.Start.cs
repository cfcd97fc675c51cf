/*
 * Sets up the slave's single-thread scheduler, client socket wire and protocol, and registers the
 * CalculateRuntimes handler. It then forwards log errors on a background task and blocks the
 * calling thread on the parent process.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;
using JetBrains.Collections.Viewable;
using JetBrains.Platform.DebuggerAgent.Model.Reversed;
using JetBrains.Rd;
using JetBrains.Rd.Impl;
using JetBrains.Rd.Tasks;
using JetBrains.Util.Logging;

namespace JetBrains.ReSharperAutomationTools.ReSharperHost.MsClrProcessEnumerator.Worker
{
  public partial class DebuggerProcessAgentSlave
  {
    /// <summary>Connects to the master listening on the port and answers it until the master, its parent, has ended.</summary>
    public void Start()
    {
      var scheduler = SingleThreadScheduler.RunOnSeparateThread(myLifetime, "DebuggerProcessAgentSlave");
      var wire = new SocketWire.Client(myLifetime, scheduler, new IPEndPoint(IPAddress.Loopback, myPort), "DebuggerProcessAgentSlave");
      var model = new DebuggerProcessAgentSlaveModel(myLifetime,
        new Protocol("DebuggerProcessAgentSlave", new Serializers(), new Identities(IdKind.Client), scheduler, wire, myLifetime));
      // The runtimes are computed during the call and returned as an already finished task.
      model.CalculateRuntimes.Set((lifetime, pid) => RdTask<RuntimeInfo>.Successful(CalculateRuntimes(pid)));

      Logger.AttachListener(myLifetime, () => this, "", "DebuggerProcessAgentSlave");
      Task.Run(async () =>
      {
        while (myLifetime.IsAlive) model.LogError(await myLogChannel.ReceiveAsync());
      }, myLifetime);

      // Start returns only once the parent process exits. Int32.Parse throws if the variable is
      // missing or not a number, and GetProcessById throws if no running process has that id.
      using (var parent = Process.GetProcessById(Int32.Parse(Environment.GetEnvironmentVariable(myParentProcessPidEnvVariable))))
        parent.WaitForExit();
    }
  }
}
