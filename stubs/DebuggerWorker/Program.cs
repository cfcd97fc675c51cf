// Stand-in for Rider's debugger worker: `DebuggerWorker <plug-in dll> <handle> <backend pid> <program.dll> [args]`
// starts a debugger session (CorDebuggerType) on the program, creates the plug-ins' session components for it by
// Autofac (IStartable ones are started), and exits with the program's exit code when it ends.
using System;
using System.Linq;
using System.Reflection;
using Autofac;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client;
using Mono.Debugging.Win32;

namespace JetBrains.Debugger.Worker
{
  /// <summary>What the IDE tells the worker: the DPA stream's handle and the backend process that owns it.</summary>
  public sealed class DebuggerWorkerOptions
  {
    public int Handle { get; set; }
    public int BackendPid { get; set; }
    public bool RemoteDebug { get; set; }
  }

  public static class Program
  {
    public static int Main(string[] args)
    {
      if (args.Length < 4)
      {
        Console.Error.WriteLine("Usage: DebuggerWorker <plug-in dll> <handle> <backend pid> <program.dll> [args]");
        return 1;
      }

      var plugin = Assembly.LoadFrom(args[0]);
      var options = new DebuggerWorkerOptions { Handle = int.Parse(args[1]), BackendPid = int.Parse(args[2]) };
      var session = new DebuggerSession();
      using var lifetime = new LifetimeDefinition();
      var builder = new ContainerBuilder();
      builder.Register(_ => lifetime.Lifetime);
      builder.RegisterInstance(session).As<IDebuggerSession>();
      builder.RegisterInstance(options);
      builder.RegisterInstance(Logger.GetLogger("DebuggerWorker")).As<ILogger>();
      foreach (var component in plugin.GetTypes().Where(type => type.GetCustomAttribute<DebuggerSessionComponentAttribute>()?.DebuggerType == typeof(CorDebuggerType)))
        builder.RegisterType(component).AsSelf().AsImplementedInterfaces().SingleInstance();
      using (builder.Build())
      {
        var exitCode = session.Run(args[3], args.Skip(4).ToArray());
        lifetime.Terminate();
        return exitCode;
      }
    }
  }
}
