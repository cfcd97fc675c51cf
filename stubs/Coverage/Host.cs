// Stand-in for the coverage tool's own process host (JetBrains.velriRo.Shared.VelriRoHost, SimpleContainer) that its
// programs (the Unity coverage service) run in: a container of the shell's services that the Shared, DataAccess and
// ClientCore layers add (the main thread, the snapshots, the profiler launcher), and a main thread that runs until
// shutdown is asked; with the programs' console greeting, log set-up and the resolution of the Rider plug-in's assemblies.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using JetBrains.Application.Threading;
using JetBrains.Diagnostics;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;
using JetBrains.velriRo.ClientCore.ProfilerLauncher.Model;
using JetBrains.velriRo.Shared.Logging;
using JetBrains.velriRo.Shared.SimpleContainer;

namespace JetBrains.velriRo.Shared.SimpleContainer
{
  /// <summary>Components by the types they serve, each added once.</summary>
  public sealed class SimpleComponentContainer
  {
    private readonly List<object> myComponents = new List<object>();

    public void AddComponent(object component) => myComponents.Add(component);

    public T GetComponent<T>() where T : class =>
      myComponents.OfType<T>().FirstOrDefault() ?? throw new InvalidOperationException("No component serves " + typeof(T).Name);
  }

  /// <summary>The Shared layer's services: the main thread, the loggers.</summary>
  public static class SharedComponentsFactory
  {
    public static void AddShellComponents(SimpleComponentContainer container)
    {
      container.AddComponent(new ShellLocks(container.GetComponent<VelriRoHost.IVelriRoHost>().Lifetime));
      container.AddComponent(new Engine.LoggerProvider());
    }
  }
}

namespace JetBrains.velriRo.DataAccess.SimpleContainer
{
  public static class DataAccessComponentsFactory
  {
    public static void AddShellComponents(SimpleComponentContainer container) => container.AddComponent(new Engine.CoverageSnapshotManager());
  }
}

namespace JetBrains.velriRo.ClientCore.SimpleContainer
{
  public static class ClientCoreComponentsFactory
  {
    public static void AddShellComponents(SimpleComponentContainer container)
    {
      container.AddComponent(new ConfigurationFactory(container.GetComponent<ILoggerProvider>()));
      container.AddComponent(new ProfilerLauncher.Model.ProfilerLauncher());
    }
  }
}

namespace JetBrains.velriRo.Shared.VelriRoHost
{
  public interface IVelriRoHost
  {
    Lifetime Lifetime { get; }
    SimpleComponentContainer GetModifiableContainer();
    SimpleComponentContainer GetContainer();
    void RequestShutdown();
    /// <summary>Runs the main thread's messages until shutdown is asked.</summary>
    void RunMessageLoop();
  }

  public sealed class SimpleHost : IVelriRoHost
  {
    private readonly SimpleComponentContainer myContainer = new SimpleComponentContainer();
    private readonly ManualResetEventSlim myShutdown = new ManualResetEventSlim();

    public SimpleHost(Lifetime lifetime)
    {
      Lifetime = lifetime;
      myContainer.AddComponent(this);
    }

    public Lifetime Lifetime { get; }
    public SimpleComponentContainer GetModifiableContainer() => myContainer;
    public SimpleComponentContainer GetContainer() => myContainer;
    public void RequestShutdown() => myShutdown.Set();

    /// <summary>The main thread is the shell locks' dispatcher thread: this waits for the shutdown, then for the messages
    /// queued to it before.</summary>
    public void RunMessageLoop()
    {
      myShutdown.Wait();
      myContainer.GetComponent<IShellLocks>().Dispatcher.Invoke("SimpleHost.Shutdown", () => { });
    }
  }
}

namespace JetBrains.velriRo.Shared.ConsoleTools
{
  public static class ConsoleGreeting
  {
    public static string GetGreeting(string entryPointName) =>
      "JetBrains velriRo " + entryPointName + " " + typeof(ConsoleGreeting).Assembly.GetName().Version;

    public const string Copyright = "Copyright (c) JetBrains s.r.o. All rights reserved.";
  }
}

namespace JetBrains.velriRo.Shared.RiderPlugin
{
  /// <summary>Finds the Rider plug-in's assemblies that a program of it loads: in the folders of RIDER_PLUGIN_ADDITIONAL_PROBING_PATHS.</summary>
  public static class RiderPluginAssemblyResolver
  {
    public static Assembly Resolve(object sender, ResolveEventArgs args)
    {
      var fileName = new AssemblyName(args.Name).Name + ".dll";
      var path = (Environment.GetEnvironmentVariable("RIDER_PLUGIN_ADDITIONAL_PROBING_PATHS") ?? "")
        .Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries).Select(folder => Path.Combine(folder, fileName)).FirstOrDefault(File.Exists);
      return path == null ? null : Assembly.LoadFrom(path);
    }
  }
}

namespace JetBrains.velriRo.Shared.Logging
{
  public static class VelriRoLoggerInitializer
  {
    /// <summary>Logs to `&lt;log folder&gt;/&lt;sub folder&gt;/&lt;entry point&gt;.log` at the level given (verbose by default).</summary>
    /// <param name="logFile">the log's file name, if given</param>
    public static void Initialize(string entryPointName, FileSystemPath startupDirectory, string subFolder, string logFile, string logLevel)
    {
      Logger.Level = Enum.TryParse(logLevel, true, out LoggingLevel level) ? level : LoggingLevel.VERBOSE;
      var path = Logger.LogFolderPath / subFolder / (string.IsNullOrEmpty(logFile) ? entryPointName + ".log" : logFile);
      Logger.AttachListener(Lifetime.Eternal, () => new FileLogEventListener(path), "", entryPointName);
    }
  }
}
