// Stand-in for the test runner's program (JetBrains.ReSharper.TestRunner.EntryPoint, behind ReSharperTestRunner32.exe):
// it parses its options, connects to the IDE's test runner server and, for each discovery or run the IDE asks for,
// creates the adapter's load context factory that the request names and reports what the adapter finds and runs.
using System;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using CommandLine;
using JetBrains.Collections.Viewable;
using LoggingLevel = JetBrains.Diagnostics.LoggingLevel;
using JetBrains.Lifetimes;
using JetBrains.Rd;
using JetBrains.Rd.Base;
using JetBrains.Rd.Impl;
using JetBrains.ReSharper.TestRunner.Abstractions;
using JetBrains.ReSharper.TestRunner.Abstractions.Isolation;
using JetBrains.ReSharper.TestRunner.Abstractions.Objects;
using JetBrains.ReSharper.TestRunner.Implementation;
using JetBrains.ReSharper.TestRunner.Logging;
using NLog.Targets.Wrappers;

namespace JetBrains.ReSharper.TestRunner
{
  public static class EntryPoint
  {
    public static void Run(string[] args)
    {
      Parser.Default.ParseArguments<Options>(args).WithParsed(Bootstrapper<RunnerApplication>.Run);
    }

    [Serializable]
    public sealed class Options : IApplicationOptions
    {
      [Option('p', "port", Required = true, HelpText = "Port of the IDE's test runner server on the local machine.")]
      public int Port { get; set; }

      [Option('r', "runId", Required = true, HelpText = "ID of the run this process serves.")]
      public string RunId { get; set; }

      [Option("parentProcessId", HelpText = "Process ID of the process that launched the test runner.")]
      public int? ParentProcessId { get; set; }

      [Option('f', "targetFramework", HelpText = "Target framework of the tests.")]
      public string TargetFrameworkName { get; set; }

      [Option("debug", HelpText = "Wait for a debugger to attach.")]
      public bool AttachDebugger { get; set; }

      [Option("log", HelpText = "Log file.")]
      public string Log { get; set; }

      [Option("logLevel", Default = LoggingLevel.INFO, HelpText = "Minimal level of the log entries written.")]
      public LoggingLevel LogLevel { get; set; }

      public Assembly EntryPoint => typeof(EntryPoint).Assembly;
    }
  }
}

namespace JetBrains.ReSharper.TestRunner.Implementation
{
  /// <summary>Serves the IDE while it is connected; gives up when it doesn't connect within 5 s.</summary>
  public sealed class RunnerApplication : IApplication
  {
    private readonly ILifetimeScope myScope;
    private readonly IApplicationOptions myOptions;
    private readonly ILogger myLogger;

    public RunnerApplication(ILifetimeScope scope, IApplicationOptions options, ILogger logger)
    {
      myScope = scope;
      myOptions = options;
      myLogger = logger;
    }

    public void Run()
    {
      using (var definition = Lifetime.Define())
      {
        var lifetime = definition.Lifetime;
        var facade = new TestRunnerSerializersFacade();
        var scheduler = SynchronousScheduler.Instance;
        var wire = new SocketWire.Client(lifetime, scheduler, new IPEndPoint(IPAddress.Loopback, myOptions.Port), "TestRunner");
        var protocol = new Protocol("TestRunner", new Serializers(lifetime, TaskScheduler.Default, facade.Registrar),
          new Identities(IdKind.Client), scheduler, wire, lifetime);
        var server = facade.ActivateProxy<IServerEndpoint>(lifetime, protocol);
        var broker = new ClientMessageBroker(server);
        var connected = new ManualResetEventSlim();
        var disconnected = new ManualResetEventSlim();
        ((RdExtBase) server).Connected.WhenTrue(lifetime, connection =>
        {
          var target = new AsyncTargetWrapper("AsyncServerSideLogging", new ServerLogTarget(connection, broker));
          connection.Bracket(() => Log.InstallTarget(target), () => Log.RemoveTarget(target));
          connection.OnTermination(disconnected.Set);
          connected.Set();
        });
        using (var scope = myScope.BeginLifetimeScope("Protocol", builder =>
               {
                 builder.RegisterInstance(broker).As<IMessageBroker>();
                 builder.RegisterInstance(new InteroperableMessageBroker(server)).As<IInteroperableMessageBroker>();
                 builder.RegisterInstance(TaskScheduler.Default).As<TaskScheduler>();
                 builder.RegisterType<TestRunnerMessageHandlers>().As<IMessageHandlerMarker>();
                 builder.RegisterType<ClientEndpoint>().AsSelf();
               }))
        {
          facade.InitBind(scope.Resolve<ClientEndpoint>(), lifetime, protocol);
          if (connected.Wait(TimeSpan.FromSeconds(5)))
            disconnected.Wait();
          else
            myLogger.Error("No test runner server on port " + myOptions.Port);
        }
        Log.Flush();
      }
    }
  }

  /// <summary>Discovers or runs the tests of a request with the adapter that the request's loader names.</summary>
  public sealed class TestRunnerMessageHandlers : IMessageHandlerMarker, IMessageHandler<TestDiscoveryRequest>, IMessageHandler<TestRunRequest>
  {
    private readonly ILifetimeScope myScope;
    private readonly ServerSink mySink;

    public TestRunnerMessageHandlers(ILifetimeScope scope, IMessageBroker broker)
    {
      myScope = scope;
      mySink = new ServerSink(broker);
    }

    public void Execute(TestDiscoveryRequest request)
    {
      using (var context = Load(request))
        context.InitializeTestDiscoverer().DiscoverTests(request, mySink);
    }

    public void Execute(TestRunRequest request)
    {
      using (var context = Load(request))
        context.InitializeTestExecutor().RunTests(request, mySink, mySink);
    }

    private ITestAdapterLoadContext Load(TestRequest request)
    {
      var factory = Assembly.LoadFrom(request.Loader.Assembly).GetType(request.Loader.TypeName, true);
      using (var scope = myScope.BeginLifetimeScope(builder =>
             {
               builder.RegisterInstance(request.Loader);
               builder.RegisterType(factory).As<ITestAdapterLoadContextFactory>();
             }))
        return scope.Resolve<ITestAdapterLoadContextFactory>().Initialize(request);
    }
  }
}
