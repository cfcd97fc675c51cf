// Stand-in for Mono.Debugging's debugger session (the debugger engine is not here): it launches the program to debug,
// held at the runtime's start until the target is ready (DOTNET_DefaultDiagnosticPortSuspend), tells TargetReady,
// lets the program run and waits for its end.
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.Diagnostics.NETCore.Client;

namespace Mono.Debugging.Client
{
  public sealed class ProcessInfo
  {
    public ProcessInfo(long id) { Id = id; }
    public long Id { get; }
  }

  public interface IDebuggerSession
  {
    event EventHandler<Events.TargetEventArgs> TargetReady;
    bool AttachedToProcess { get; }
    ProcessInfo GetProcessInfo();
  }

  public sealed class DebuggerSession : IDebuggerSession
  {
    private Process myProcess;

    public event EventHandler<Events.TargetEventArgs> TargetReady;
    public bool AttachedToProcess => false;
    public ProcessInfo GetProcessInfo() => new ProcessInfo(myProcess.Id);

    /// <summary>Debugs the .NET program to its end and gives its exit code.</summary>
    public int Run(string program, string[] arguments)
    {
      var startInfo = new ProcessStartInfo("dotnet") { Environment = { ["DOTNET_DefaultDiagnosticPortSuspend"] = "1" } };
      startInfo.ArgumentList.Add(program);
      foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
      myProcess = Process.Start(startInfo);
      while (!DiagnosticsClient.GetPublishedProcesses().Contains(myProcess.Id) && !myProcess.HasExited) Thread.Sleep(10);
      if (!myProcess.HasExited)
      {
        TargetReady?.Invoke(this, new Events.TargetEventArgs());
        try
        {
          new DiagnosticsClient(myProcess.Id).ResumeRuntime();
        }
        catch (ServerErrorException)
        {
          // a plug-in has let it run already
        }
      }
      myProcess.WaitForExit();
      return myProcess.ExitCode;
    }
  }
}

namespace Mono.Debugging.Client.Events
{
  public sealed class TargetEventArgs : EventArgs
  {
  }
}

namespace Mono.Debugging.Win32
{
  /// <summary>The ICorDebug debugger of .NET (Framework and Core).</summary>
  public sealed class CorDebuggerType
  {
  }
}

namespace Mono.Debugging.Autofac
{
  /// <summary>Marks a component the worker creates for each session of a debugger of the type.</summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class DebuggerSessionComponentAttribute : Attribute
  {
    public DebuggerSessionComponentAttribute(Type debuggerType) { DebuggerType = debuggerType; }
    public Type DebuggerType { get; }
  }
}
