/*
 * Slave side of the enumerator. For a given pid it reads, through CorDebugFactory, the CLR runtime
 * versions loaded in that process and returns them as a RuntimeInfo. Error-level log events it
 * receives are queued as strings in an unbounded channel bound to the given lifetime.
 */
using System;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Diagnostics;
using JetBrains.Lifetimes;
using JetBrains.Platform.DebuggerAgent.Model.Reversed;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.ReSharperAutomationTools.ReSharperHost.MsClrProcessEnumerator.Worker
{
  public partial class DebuggerProcessAgentSlave : ILogEventListener
  {
    private readonly ILogger myLogger;
    private readonly Lifetime myLifetime;
    private readonly int myPort;
    private readonly string myParentProcessPidEnvVariable;
    private readonly AsyncChannel<string> myLogChannel;

    public DebuggerProcessAgentSlave(ILogger logger, Lifetime lifetime, int port, string parentProcessPidEnvVariable)
    {
      myLogger = logger;
      myLifetime = lifetime;
      myPort = port;
      myParentProcessPidEnvVariable = parentProcessPidEnvVariable;
      myLogChannel = new AsyncChannel<string>(lifetime, Int32.MaxValue);
    }

    private RuntimeInfo CalculateRuntimes(int pid)
    {
      // Set through the out parameter by GetProcessLoadedRuntimeVersions when the target process
      // cannot be opened.
      var inaccessible = false;
      var runtimes = myLogger.DoCalculation(string.Format("Runtimes for {0}", pid), null,
        () => CorDebugFactory.GetProcessLoadedRuntimeVersions((uint) pid, out inaccessible));
      // An inaccessible process is only noted at verbose level. The call still returns a
      // RuntimeInfo built from whatever runtimes came back.
      if (inaccessible)
      {
        ILoggerEx.Verbose(myLogger, string.Format("Process {0} is inaccessible", pid));
      }
      return new RuntimeInfo(runtimes);
    }

    public void OnLogEvent(LogEvent logEvent)
    {
      // Same filter as the master: levels at or below ERROR are queued.
      if (logEvent.Level <= LoggingLevel.ERROR)
        myLogChannel.SendAsync(logEvent.FullMessage);
    }
  }
}
