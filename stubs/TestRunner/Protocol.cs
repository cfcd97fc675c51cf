// Stand-in for the test runner's protocol with the IDE (JetBrains.ReSharper.TestRunner.Implementation): each side binds
// an endpoint of the other's name, and a message goes as a call whose answer is the message's result. Messages are
// carried by the Rd serializers, each registered type written as JSON (the stand-in for Rd's reflection serializers).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Collections.Viewable;
using JetBrains.Lifetimes;
using JetBrains.Rd;
using JetBrains.Rd.Base;
using JetBrains.Rd.Impl;
using JetBrains.Rd.Reflection;
using JetBrains.Rd.Tasks;
using JetBrains.ReSharper.TestRunner.Abstractions;
using JetBrains.ReSharper.TestRunner.Abstractions.Objects;
using Newtonsoft.Json;

namespace JetBrains.ReSharper.TestRunner.Implementation
{
  /// <summary>The types the protocol carries: those of the test runner's assemblies that it registers.</summary>
  public sealed class TestRunnerSerializersFacade : ITypesRegistrar, ITypesCatalog
  {
    public ITypesRegistrar Registrar => this;
    public ITypesCatalog TypesCatalog => this;

    public IEnumerable<Type> Types => new[] { typeof(IMessage).Assembly, typeof(TestRunnerSerializersFacade).Assembly }
      .SelectMany(assembly => assembly.GetTypes())
      .Where(type => typeof(IAutoRegisterInProtocol).IsAssignableFrom(type) && !type.IsAbstract && !type.IsInterface);

    public void RegisterTypes(ISerializers serializers)
    {
      var register = typeof(TestRunnerSerializersFacade).GetMethod(nameof(RegisterJson), BindingFlags.NonPublic | BindingFlags.Static);
      foreach (var type in Types)
        register.MakeGenericMethod(type).Invoke(null, new object[] { serializers });
    }

    private static void RegisterJson<T>(ISerializers serializers) => serializers.Register(
      (ctx, reader) => JsonConvert.DeserializeObject<T>(reader.ReadString()),
      (ctx, writer, value) => writer.Write(JsonConvert.SerializeObject(value)));

    /// <summary>An endpoint of the interface's name, calling the other side.</summary>
    public T ActivateProxy<T>(Lifetime lifetime, IProtocol protocol) where T : class =>
      (T) (object) Bind(new ServerEndpointProxy(), typeof(T).Name, lifetime, protocol);

    /// <summary>Binds the endpoint under its type's name.</summary>
    public void InitBind(RdExtBase endpoint, Lifetime lifetime, IProtocol protocol) =>
      Bind(endpoint, endpoint.GetType().Name, lifetime, protocol);

    public TEndpoint Bind<TEndpoint>(TEndpoint endpoint, string name, Lifetime lifetime, IProtocol protocol) where TEndpoint : RdExtBase
    {
      endpoint.Identify(protocol.Identities, RdId.Root.Mix(name));
      endpoint.Bind(lifetime, protocol, name);
      return endpoint;
    }
  }

  /// <summary>One side's endpoint: messages sent to the other side's endpoint of the same name, and answered there.</summary>
  public class MessageEndpoint : RdExtBase
  {
    public MessageEndpoint()
    {
      BindableChildren.Add(new KeyValuePair<string, object>("message", Message));
    }

    public RdCall<object, object> Message { get; } = new RdCall<object, object>(Polymorphic<object>.ReadAbstract(null),
      Polymorphic<object>.Write, Polymorphic<object>.ReadAbstract(null), Polymorphic<object>.Write);

    protected override long SerializationHash => 0;
    protected override Action<ISerializers> Register => serializers => { };

    public Task<object> Send(IMessage message) => Message.Start(message).AsTask();
  }

  /// <summary>The IDE's endpoint, as the test runner sees it.</summary>
  public interface IServerEndpoint
  {
    Task<object> Send(IMessage message);
  }

  public sealed class ServerEndpointProxy : MessageEndpoint, IServerEndpoint
  {
  }

  /// <summary>The test runner's endpoint: each message from the IDE goes to the handler of its type, on the scheduler.</summary>
  public sealed class ClientEndpoint : MessageEndpoint
  {
    private readonly IMessageHandlerMarker[] myHandlers;

    public ClientEndpoint(IEnumerable<IMessageHandlerMarker> handlers, TaskScheduler scheduler)
    {
      myHandlers = handlers.ToArray();
      Message.Set((lifetime, message) => Task.Factory.StartNew(() => Handle(message), CancellationToken.None,
        TaskCreationOptions.None, scheduler).ToRdTask());
    }

    private object Handle(object message)
    {
      foreach (var handler in myHandlers)
      foreach (var type in handler.GetType().GetInterfaces())
      {
        if (!type.IsGenericType || type.GetGenericArguments()[0] != message.GetType()) continue;
        var definition = type.GetGenericTypeDefinition();
        if (definition != typeof(IMessageHandler<>) && definition != typeof(IMessageHandler<,>)) continue;
        try
        {
          return type.GetMethod("Execute").Invoke(handler, new[] { message });
        }
        catch (TargetInvocationException e)
        {
          throw e.InnerException;
        }
      }
      throw new InvalidOperationException("No handler for " + message.GetType().Name);
    }
  }

  public sealed class ClientMessageBroker : IMessageBroker
  {
    private readonly IServerEndpoint myEndpoint;

    public ClientMessageBroker(IServerEndpoint endpoint)
    {
      myEndpoint = endpoint;
    }

    public Task SendMessage(IMessage message) => myEndpoint.Send(message);

    public async Task<TResult> SendMessage<TResult>(IMessage<TResult> message) where TResult : IAutoRegisterInProtocol =>
      (TResult) await myEndpoint.Send(message);
  }

  /// <summary>The message broker handed to other application domains.</summary>
  public sealed class InteroperableMessageBroker : LongLivedMarshalByRefObject, IInteroperableMessageBroker
  {
    private readonly IServerEndpoint myEndpoint;

    public InteroperableMessageBroker(IServerEndpoint endpoint)
    {
      myEndpoint = endpoint;
    }

    public void SendMessage(IMessage message, MarshaledTask task) => myEndpoint.Send(message).ContinueWith(outcome =>
    {
      if (outcome.IsFaulted) task.SetException(outcome.Exception.GetBaseException());
      else task.SetResult(outcome.Result);
    });
  }

  /// <summary>The IDE's side (the IDE is not here): it listens on loopback for the test runner, sends it requests and
  /// hands the runner's messages to the handler, whose return value is the answer.</summary>
  public sealed class TestRunnerServer
  {
    private readonly MessageEndpoint myClient = new MessageEndpoint();

    public TestRunnerServer(Lifetime lifetime, Func<IMessage, object> handler)
    {
      var facade = new TestRunnerSerializersFacade();
      var scheduler = SynchronousScheduler.Instance;
      var wire = new SocketWire.Server(lifetime, scheduler, null, "TestRunnerServer");
      Port = wire.Port;
      var protocol = new Protocol("TestRunnerServer", new Serializers(lifetime, TaskScheduler.Default, facade.Registrar),
        new Identities(IdKind.Server), scheduler, wire, lifetime);
      var server = new MessageEndpoint();
      server.Message.Set((_, message) => RdTask<object>.Successful(handler((IMessage) message)));
      facade.Bind(server, nameof(IServerEndpoint), lifetime, protocol);
      facade.Bind(myClient, nameof(ClientEndpoint), lifetime, protocol);
    }

    public int Port { get; }

    public Task<object> Send(IMessage message) => myClient.Send(message);
  }

  /// <summary>A log entry of the test runner, for the IDE's log.</summary>
  public sealed class LogMessage : IMessage
  {
    public string Level { get; set; }
    public string Category { get; set; }
    public string Text { get; set; }
  }

  public sealed class TestsDiscoveredMessage : IMessage
  {
    public RemoteTask[] Tasks { get; set; }
  }

  public sealed class TestStartingMessage : IMessage
  {
    public RemoteTask Task { get; set; }
  }

  public sealed class TestFinishedMessage : IMessage
  {
    public RemoteTask Task { get; set; }
    public string Outcome { get; set; }
    public string Message { get; set; }
  }

  /// <summary>Tells the IDE what an adapter discovers and runs.</summary>
  public sealed class ServerSink : LongLivedMarshalByRefObject, ITestDiscoverySink, ITestExecutionSink
  {
    private readonly IMessageBroker myBroker;

    public ServerSink(IMessageBroker broker)
    {
      myBroker = broker;
    }

    public void TestsDiscovered(RemoteTask[] tasks) => myBroker.SendMessage(new TestsDiscoveredMessage { Tasks = tasks });
    public void TestStarting(RemoteTask task) => myBroker.SendMessage(new TestStartingMessage { Task = task });

    public void TestFinished(RemoteTask task, string outcome, string message) =>
      myBroker.SendMessage(new TestFinishedMessage { Task = task, Outcome = outcome, Message = message });
  }
}
