// Stand-in for the Rd protocol (JetBrains.Rd, JetBrains.Rd.Impl): the root that models are bound to, holding the
// serializers, identities, scheduler and wire; and the broker that hands each message received to the entity it is
// addressed to, keeping messages for entities not bound yet until they are.
using System;
using System.Collections.Generic;
using JetBrains.Collections.Viewable;
using JetBrains.Diagnostics;
using JetBrains.Lifetimes;
using JetBrains.Serialization;

namespace JetBrains.Rd
{
  public interface IRdDynamic
  {
    IProtocol Proto { get; }
    SerializationCtx SerializationContext { get; }
  }

  public interface IProtocol : IRdDynamic
  {
    ISerializers Serializers { get; }
    Identities Identities { get; }
    IScheduler Scheduler { get; }
    IWire Wire { get; }
  }

  public interface IWire
  {
    /// <summary>Sends a message to the entity with this id on the other side.</summary>
    void Send(RdId id, Action<UnsafeWriter> writeMessage);

    /// <summary>Messages addressed to the entity's id are handed to it while the lifetime lasts.</summary>
    void Advise(Lifetime lifetime, IRdWireable entity);
  }

  public interface IRdWireable
  {
    RdId RdId { get; }

    /// <summary>Where messages are handled; null: on the wire's own thread.</summary>
    IScheduler WireScheduler { get; }

    void OnWireReceived(UnsafeReader reader);
  }

  internal sealed class MessageBroker
  {
    private readonly Dictionary<RdId, IRdWireable> myEntities = new Dictionary<RdId, IRdWireable>();
    private readonly Dictionary<RdId, List<UnsafeReader>> myUnhandled = new Dictionary<RdId, List<UnsafeReader>>();

    public void Advise(Lifetime lifetime, IRdWireable entity)
    {
      lock (myEntities)
      {
        myEntities[entity.RdId] = entity;
        if (myUnhandled.TryGetValue(entity.RdId, out var messages))
        {
          myUnhandled.Remove(entity.RdId);
          foreach (var message in messages) Deliver(entity, message);
        }
      }
      lifetime.OnTermination(() =>
      {
        lock (myEntities)
          if (myEntities.TryGetValue(entity.RdId, out var current) && current == entity) myEntities.Remove(entity.RdId);
      });
    }

    /// <summary>A message is the id of the entity it is for, then what the entity reads.</summary>
    public void Dispatch(byte[] message)
    {
      var reader = new UnsafeReader(message);
      var id = RdId.Read(reader);
      lock (myEntities)
      {
        if (myEntities.TryGetValue(id, out var entity))
        {
          Deliver(entity, reader);
          return;
        }
        if (!myUnhandled.TryGetValue(id, out var messages)) myUnhandled[id] = messages = new List<UnsafeReader>();
        messages.Add(reader);
      }
    }

    private static void Deliver(IRdWireable entity, UnsafeReader reader)
    {
      var scheduler = entity.WireScheduler;
      if (scheduler == null) Receive(entity, reader);
      else scheduler.Queue(() => Receive(entity, reader));
    }

    private static void Receive(IRdWireable entity, UnsafeReader reader)
    {
      try
      {
        entity.OnWireReceived(reader);
      }
      catch (Exception e)
      {
        Log.GetLog("Rd").Error(e, $"Failed to handle a message for {entity}");
      }
    }
  }
}

namespace JetBrains.Rd.Impl
{
  public class Protocol : IProtocol
  {
    public Protocol(string name, ISerializers serializers, Identities identities, IScheduler scheduler, IWire wire,
      Lifetime lifetime)
    {
      Serializers = serializers;
      Identities = identities;
      Scheduler = scheduler;
      Wire = wire;
      SerializationContext = new SerializationCtx(serializers);
    }

    public ISerializers Serializers { get; }
    public Identities Identities { get; }
    public IScheduler Scheduler { get; }
    public IWire Wire { get; }
    public IProtocol Proto => this;
    public SerializationCtx SerializationContext { get; }
  }
}
