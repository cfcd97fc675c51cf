// Stand-in for the test runner's start (JetBrains.ReSharper.TestRunner.Bootstrapper): logging as the command line sets
// it, an end with the parent process, and the container that creates the application, with the program's modules.
using System;
using System.Threading;
using Autofac;
using JetBrains.ReSharper.TestRunner.Abstractions;
using JetBrains.ReSharper.TestRunner.Abstractions.Isolation;
using JetBrains.ReSharper.TestRunner.Isolation;
using JetBrains.ReSharper.TestRunner.Logging;

namespace JetBrains.ReSharper.TestRunner
{
  public static class Bootstrapper<TApplication> where TApplication : IApplication
  {
    public static void Run(IApplicationOptions options)
    {
      if (options.AttachDebugger)
        while (!System.Diagnostics.Debugger.IsAttached) Thread.Sleep(100);
      Log.Setup(options.Log, options.LogLevel);
      if (options.ParentProcessId.HasValue)
        JetBrains.Util.ProcessWatchdog.StartWatchdogForPid(options.ParentProcessId.Value);

      var builder = new ContainerBuilder();
      builder.RegisterInstance(options).As<IApplicationOptions>();
      builder.RegisterType<TApplication>().As<IApplication>();
      builder.Register(c => Logger.GetLogger<TApplication>()).As<ILogger>();
      builder.RegisterType<LoadContextTracker>().As<ILoadContextTracker>().SingleInstance();
      builder.RegisterInstance(new AssemblyLoader()).As<IAssemblyResolver>();
      builder.RegisterAssemblyModules(options.EntryPoint);
      using (var container = builder.Build())
      using (var scope = container.BeginLifetimeScope("Application"))
        scope.Resolve<IApplication>().Run();
    }
  }
}
