/*
 * Runs the data-collector process. It defines a lifetime and opens a "Protocol" child scope, whose
 * registrations come from the nested bootstrapper. It then blocks until a finalize message
 * arrives. The bootstrapper connects a socket client to the loopback port given in the options and
 * builds an Rd protocol over it. It activates a proxy for the server endpoint and, while
 * connected, forwards log entries to the server. If the endpoint is not connected within five
 * seconds, the process exits. Any failure is logged and the log is flushed before the lifetime
 * ends.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using JetBrains.Collections.Viewable;
using JetBrains.Core;
using JetBrains.Lifetimes;
using JetBrains.ReSharper.TestRunner.Abstractions;
using JetBrains.ReSharper.TestRunner.Abstractions.Extensions;
using JetBrains.ReSharper.TestRunner.Abstractions.Objects.DataCollector;
using JetBrains.ReSharper.TestRunner.DataCollector.Implementation;
using JetBrains.ReSharper.TestRunner.Extensions;
using JetBrains.ReSharper.TestRunner.Implementation;
using JetBrains.ReSharper.TestRunner.Logging;
using JetBrains.Rd;
using JetBrains.Rd.Base;
using JetBrains.Rd.Impl;
using JetBrains.Rd.Reflection;
using NLog.Targets.Wrappers;

namespace JetBrains.ReSharper.TestRunner.DataCollector
{
  internal class Application : LongLivedMarshalByRefObject, IApplication
  {
    private readonly ILifetimeScope myScope;
    private readonly IApplicationOptions myOptions;
    private readonly ILogger myLogger;

    public Application(ILifetimeScope scope, IApplicationOptions options)
    {
      myScope = scope.NotNull("scope != null");
      myOptions = options.NotNull("options != null");
      myLogger = Logger.GetLogger<Application>();
    }

    public void Run()
    {
      // Disposing this definition terminates the lifetime that the wire, protocol, proxy and
      // connection watchers are bound to, so it must outlive the Protocol scope below.
      using (var ld = Lifetime.Define())
      {
        try
        {
          // The "Protocol" tag makes every registration marked
          // InstancePerMatchingLifetimeScope("Protocol") share one instance inside this scope. Run
          // adds those registrations before anything resolves.
          using (var scope = myScope.BeginLifetimeScope("Protocol", new RdProtocolBootstrapper(ld.Lifetime, myOptions, myLogger).Run))
          {
            // Resolving the endpoint fires its OnActivated handler, which binds it to the
            // protocol; nothing reaches the message handlers until this happens.
            scope.Resolve<ClientEndpoint>();

            // block until DataCollectionMessageHandlers.Execute for finalizing message
            scope.Resolve<DataCollectionMessageHandlers>().WaitForFinish();
          }
        }
        catch (AggregateException ex)
        {
          // Task failures arrive wrapped, so the innermost exception is logged instead of the
          // wrapper.
          myLogger.Error(ex.GetBaseException());
        }
        catch (Exception ex)
        {
          myLogger.Error(ex);
        }
        finally
        {
          // Flushing here writes queued entries, including those from the async server target,
          // before the process ends.
          Log.Flush();
        }
      }
    }

    private class RdProtocolBootstrapper
    {
      private readonly Lifetime myLifetime;
      private readonly IApplicationOptions myOptions;
      private readonly ILogger myLogger;

      public RdProtocolBootstrapper(Lifetime lifetime, IApplicationOptions options, ILogger logger)
      {
        myLifetime = lifetime;
        myOptions = options.NotNull("options != null");
        myLogger = logger.NotNull("logger != null");
      }

      public void Run(ContainerBuilder builder)
      {
        // Everything in this protocol uses the synchronous scheduler, which is active for this
        // lifetime.
        SynchronousScheduler.Instance.SetActive(myLifetime);
        var sf = new TestRunnerSerializersFacade();

        var serializers = new Serializers(myLifetime, TaskScheduler.Default, sf.Registrar);
        var identities = new Identities(IdKind.Client);
        var scheduler = SynchronousScheduler.Instance;
        var endPoint = new IPEndPoint(IPAddress.Loopback, myOptions.Port);
        // Connects as a client to the runner's listener on the local machine, using the required
        // --port option.
        var wire = new SocketWire.Client(myLifetime, scheduler, endPoint, "DataCollector");

        var protocol = new Protocol("DataCollector", serializers, identities, scheduler, wire, myLifetime);

        // ReSharper disable once SuspiciousTypeConversion.Global
        var endpoint = sf.ActivateProxy<IServerEndpoint>(myLifetime, protocol);

        // Outgoing messages go through this broker, which wraps the proxied server endpoint; the
        // broker is also registered below for handlers to use.
        var messageBroker = new ClientMessageBroker(endpoint);

        // Monitor connection establishment on protocol side.
        var clientNETHost = endpoint as RdExtBase;
        if (clientNETHost != null)
        {
          // Armed before the connection watcher so that a failed connection ends the process
          // rather than leaving it hanging.
          NetworkChecker.ExitAppAfter(
            TimeSpan.FromSeconds(5), // Timeout for async processing of NetworkErrorException. 
            myLifetime,
            clientNETHost);
 
          // The handler runs each time Connected turns true, and its lifetime lt ends when that
          // connected period ends. Bracket installs the server log target now and removes it when
          // lt ends.
          clientNETHost.Connected.WhenTrue(myLifetime, lt =>
          {
            myLogger.Debug("Installing ServerLogTarget...");
            try
            {
              var asyncTarget = new AsyncTargetWrapper("AsyncServerSideLogging", new ServerLogTarget(lt, messageBroker));
              lt.Bracket(() => Log.InstallTarget(asyncTarget), () => Log.RemoveTarget(asyncTarget));
              myLogger.Debug("Installed ServerLogTarget");
            }
            catch (Exception ex)
            {
              myLogger.Error(ex, "Could not install ServerLogTarget");
            }
          });
        }

        // A new load context is created per "Application" scope, and it is also available to the
        // handlers as a factory taking the request.
        builder.RegisterType<DataCollectorLoadContext>().AsSelf().InstancePerMatchingLifetimeScope("Application");
        builder.RegisterType<DataCollectionMessageHandlers>().AsSelf().As<IMessageHandlerMarker>().InstancePerMatchingLifetimeScope("Protocol");
        builder.RegisterInstance<ITypesCatalog>(sf.TypesCatalog).As<ITypesCatalog>();
        builder.RegisterInstance(messageBroker).As<IMessageBroker>();
        builder.RegisterInstance(TaskScheduler.Default).As<TaskScheduler>();

        builder.RegisterType<FileSystem>().AsImplementedInterfaces().InstancePerMatchingLifetimeScope("Protocol");
        builder.RegisterType<FileSystemCallbacks>().AsImplementedInterfaces().InstancePerMatchingLifetimeScope("Protocol");
        // Binding happens on activation, so it occurs once per Protocol scope, on the first
        // resolve in Run.
        builder.RegisterType<ClientEndpoint>().AsSelf().InstancePerMatchingLifetimeScope("Protocol").OnActivated(
          args => sf.InitBind(args.Instance, myLifetime, protocol));
      }

      private static class NetworkChecker
      {
        public static void ExitAppAfter(TimeSpan timeout, Lifetime lifetime, RdExtBase rdExt)
        {
          var cts = new CancellationTokenSource();
          // The token is cancelled once the connection is established.
          rdExt.Connected.WhenTrue(lifetime, lt => cts.Cancel());
          
          // The continuation uses the same token, so a cancelled delay never schedules it; only an
          // uncancelled timeout calls Environment.Exit.
          TaskEx.Delay((int)timeout.TotalMilliseconds, cts.Token).ContinueWith(
            r => Environment.Exit(14942209), cts.Token);
        }
      }
    }
  }
}
