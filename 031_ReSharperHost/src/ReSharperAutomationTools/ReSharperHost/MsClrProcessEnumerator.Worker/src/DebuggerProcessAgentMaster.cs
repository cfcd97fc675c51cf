/*
 * Master side of a process enumerator. On request, it snapshots the OS process list and builds the
 * info for each process on its own task. For each pid it can ask a slave model, when one is set,
 * for the CLR runtime versions loaded there. Error-level log events it receives are queued as
 * plain strings in a channel. Its work runs under a nested lifetime of its own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.BuildScript.Install.Launcher;
using JetBrains.Diagnostics;
using JetBrains.Lifetimes;
using JetBrains.Platform.DebuggerAgent.Model;
using JetBrains.Platform.DebuggerAgent.Model.Direct;
using JetBrains.ReSharperAutomationTools.ReSharperHost.MsClrProcessEnumerator.Worker.BuildScript;
using JetBrains.Rd.Base;
using JetBrains.Rd.Tasks;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Logging;
using ProcessorArchitecture = JetBrains.Interop.WinApi.ProcessorArchitecture;

namespace JetBrains.ReSharperAutomationTools.ReSharperHost.MsClrProcessEnumerator.Worker
{
  public partial class DebuggerProcessAgentMaster : ILogEventListener
  {
    public const int RemoteAgentListenPort = 50271;

    private readonly ILogger myLogger;
    private readonly Lifetime myLifetime;
    /// <summary>
    /// Nested under the caller's lifetime, so ending this definition stops the master's work
    /// without ending the caller's lifetime.
    /// </summary>
    private readonly LifetimeDefinition myDef;
    private readonly int myPort;
    
    /// <summary>
    /// Stays null until a slave model is assigned. While it is null, runtime lookups return an
    /// empty list instead of failing.
    /// </summary>
    [CanBeNull] private DebuggerProcessAgentSlaveModel mySlaveModel;
    private readonly AsyncChannel<string> myLogChannel;

    public DebuggerProcessAgentMaster(ILogger logger, Lifetime lifetime, int port = 0)
    {
      myLogger = logger;
      myDef = lifetime.CreateNested();
      myLifetime = myDef.Lifetime;
      myPort = port;
      // A capacity of Int32.MaxValue makes the queue effectively unbounded. It is bound to the
      // outer lifetime, not the nested one.
      myLogChannel = new AsyncChannel<string>(lifetime, Int32.MaxValue);
    }

    private void FireError(string errorMessage)
    {
      // The send task is not awaited, so logging an error never blocks the caller.
      myLogChannel.SendAsync(errorMessage);
    }

    private async Task WhenHeartBeatNotAlive(DebuggerProcessAgentModel model, Action action)
    {
      TimeSpan heartbeatTimeout = TimeSpan.FromMilliseconds(5000);
      // Each ping waits up to 5000 ms. The loop ends on the first ping that returns false, and
      // only then does the action run, exactly once.
      while (await model.HeartbeatPong.Ping(heartbeatTimeout))
        {}
      action();
    }
    
    /// <summary>
    /// The result is computed synchronously and returned as an already completed RdTask.
    /// </summary>
    private RdTask<CalculateProcessesResult> CalculateProcesses(Lifetime lifetime, bool b)
    {
      ILoggerEx.Verbose(myLogger, "Collect processes was called");
      var collected = CollectProcesses();
      ILoggerEx.Verbose(myLogger, "Collect processes successfull. Result count: {0}", collected.Count);
      // At trace level every collected entry is printed, joined with "; ".
      ILoggerEx.Trace(myLogger, string.Join("; ", collected.Select(info => info.PrintToString())));
      return RdTask<CalculateProcessesResult>.Successful(new CalculateProcessesResult(collected));
    }
    
    private List<RdProcessInfoBase> CollectProcesses()
    {
      var processes = myLogger.DoCalculation("CollectProcesses", "Process.GetProcesses()", Process.GetProcesses);
      var collected = myLogger.DoCalculation("CollectProcesses", "Gettings processes info", () =>
      {
        // A single holder is shared by all the per-process tasks below.
        var userDataHolder = ProcessInfoUtil.InitUserDataHolder();
        var tasks = processes.Select(x =>
          Task.Run(() => ProcessInfoUtil.GetProcessInfo(x, userDataHolder, GetLoadedRuntimesViaSlave), myLifetime)).ToArray();
        // Result blocks until every task finishes. Processes for which GetProcessInfo returned
        // null are dropped, so the count can be smaller than the snapshot.
        var efficientProcessInfos = Task.WhenAll(tasks).Result.WhereNotNull().ToList();
        return efficientProcessInfos;
      });
      return collected;
    }

    private List<string> GetLoadedRuntimesViaSlave(int pid)
    {
      if (mySlaveModel != null)
      {
        return myLogger.DoCalculation(string.Format("Runtimes for {0}", pid), null,
          () => mySlaveModel.CalculateRuntimes.Start(pid).AsTask().Result.LoadedRuntimes);
      }
      return new List<string>();
    }
    
    private static FileSystemPath GetAssemblyLocation32()
    {
      var myFolder = Assembly.GetExecutingAssembly().GetPath().Parent;
      // The file name is the launcher product name plus the default exe suffix for the 32-bit
      // Intel architecture plus ".exe". The file sits beside the executing assembly.
      string result = GenerateMsClrProcessEnumeratorLaunchers.LauncherProductName + new LauncherConfig(ProcessorArchitecture.PROCESSOR_ARCHITECTURE_INTEL).GetDefaultExeFileSuffix() + ".exe";
      return myFolder / result;
    }

    public void OnLogEvent(LogEvent logEvent)
    {
      // Only events at ERROR or lower in the level ordering are forwarded. Everything else is
      // ignored.
      if (logEvent.Level <= LoggingLevel.ERROR)
        FireError(logEvent.FullMessage);
    }
  }
}
