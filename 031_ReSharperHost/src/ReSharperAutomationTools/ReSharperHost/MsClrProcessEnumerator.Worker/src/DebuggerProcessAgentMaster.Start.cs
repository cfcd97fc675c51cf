using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Collections.Viewable;
using JetBrains.Core;
using JetBrains.Lifetimes;
using JetBrains.Platform.DebuggerAgent.Model;
using JetBrains.Platform.DebuggerAgent.Model.Direct;
using JetBrains.Rd;
using JetBrains.Rd.Impl;
using JetBrains.Rd.Tasks;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.ReSharperAutomationTools.ReSharperHost.MsClrProcessEnumerator.Worker
{
  public partial class DebuggerProcessAgentMaster
  {
    /// <summary>
    /// Serves the model until the heartbeat stops: connects to Rider listening on the port given, or, given none, listens
    /// on <see cref="RemoteAgentListenPort"/> for a Rider that connects (remote debugging).
    /// </summary>
    public void Start()
    {
      var scheduler = SingleThreadScheduler.RunOnSeparateThread(myLifetime, "DebuggerProcessAgentMaster");
      var wire = myPort == 0
        ? (IWire) new SocketWire.Server(myLifetime, scheduler, new IPEndPoint(IPAddress.Loopback, RemoteAgentListenPort), "DebuggerProcessAgentMaster")
        : new SocketWire.Client(myLifetime, scheduler, new IPEndPoint(IPAddress.Loopback, myPort), "DebuggerProcessAgentMaster");
      var protocol = new Protocol("DebuggerProcessAgentMaster", new Serializers(), new Identities(myPort == 0 ? IdKind.Server : IdKind.Client),
        scheduler, wire, myLifetime);
      var model = new DebuggerProcessAgentModel(myLifetime, protocol);
      model.CalculateProcesses.Set(CalculateProcesses);

      if (PlatformUtil.RuntimePlatform == PlatformUtil.Platform.Windows && Environment.Is64BitProcess)
        StartSlave(scheduler);

      Logger.AttachListener(myLifetime, () => this, "", "DebuggerProcessAgentMaster");
      Task.Run(async () =>
      {
        while (myLifetime.IsAlive) model.LogError.Fire(await myLogChannel.ReceiveAsync());
      }, myLifetime);

      // listening, the heartbeat is for the Rider that connects
      (myPort == 0 ? model.Connected : new ViewableProperty<bool>(true)).WhenTrue(myLifetime, _ => WhenHeartBeatNotAlive(model, () =>
      {
        ILoggerEx.Info(myLogger, "The heartbeat has stopped");
        myDef.Terminate();
      }));
      using (var ended = new ManualResetEventSlim())
      {
        myLifetime.OnTermination(ended.Set);
        ended.Wait();
      }
    }

    /// <summary>The 32-bit slave lists the runtimes of the 32-bit processes: it connects back and ends with this process.</summary>
    private void StartSlave(IScheduler scheduler)
    {
      var wire = new SocketWire.Server(myLifetime, scheduler, null, "DebuggerProcessAgentSlave");
      mySlaveModel = new DebuggerProcessAgentSlaveModel(myLifetime,
        new Protocol("DebuggerProcessAgentSlave", new Serializers(), new Identities(IdKind.Server), scheduler, wire, myLifetime));
      mySlaveModel.LogError.Advise(myLifetime, FireError);
      var startInfo = new ProcessStartInfo(GetAssemblyLocation32().FullPath, "slave " + wire.Port) { UseShellExecute = false };
      startInfo.Environment[EntryPoint.ENUMERATOR_PARENT_PROCESS_PID] = Process.GetCurrentProcess().Id.ToString();
      Process.Start(startInfo);
    }
  }

  internal static class HeartbeatEx
  {
    /// <summary>Pings, and after the period says whether the answer has come.</summary>
    public static async Task<bool> Ping(this IRdCall<Unit, Unit> call, TimeSpan period)
    {
      var answer = call.Start(Unit.Instance).AsTask();
      await Task.Delay(period);
      return answer.Status == TaskStatus.RanToCompletion;
    }
  }
}
