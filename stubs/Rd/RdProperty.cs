// Stand-in for Rd properties (JetBrains.Rd.Impl.RdProperty): a value set on one side, or that comes over the wire,
// becomes the property's value and reaches its handlers; a handler advised later gets the value first. A value set on
// this side goes over the wire, when the property is bound (one set before is sent at binding). Within a model's entity
// the property travels with its id and value; a value that is an entity of the model is bound on both sides while it
// is the value.
using System;
using System.Collections.Generic;
using JetBrains.Collections.Viewable;
using JetBrains.Lifetimes;
using JetBrains.Rd.Base;
using JetBrains.Serialization;

namespace JetBrains.Rd.Impl
{
  public class RdProperty<T> : RdReactiveBase, IViewableProperty<T>
  {
    private readonly Signal<T> myChange = new Signal<T>();
    private readonly CtxReadDelegate<T> myReadValue;
    private readonly CtxWriteDelegate<T> myWriteValue;
    private T myValue;
    private bool myHasValue;
    private bool mySetHere;

    public RdProperty(CtxReadDelegate<T> readValue, CtxWriteDelegate<T> writeValue)
    {
      myReadValue = readValue;
      myWriteValue = writeValue;
    }

    public RdProperty(CtxReadDelegate<T> readValue, CtxWriteDelegate<T> writeValue, T defaultValue) : this(readValue, writeValue)
    {
      myValue = defaultValue;
      myHasValue = true;
    }

    public T Value
    {
      get => myValue;
      set
      {
        if (myHasValue && EqualityComparer<T>.Default.Equals(myValue, value)) return;
        mySetHere = true;
        Identify(value);
        Send(value);
        Put(value);
      }
    }

    /// <summary>An entity set as the value gets ids under the property's, on the side that sets it.</summary>
    private void Identify(T value)
    {
      if (value is IRdBindable bindable && Proto != null) bindable.Identify(Proto.Identities, Proto.Identities.Next(RdId));
    }

    /// <summary>Values that are entities are bound on both sides while they are the value; other values never are.</summary>
    public bool OptimizeNested { get; set; }

    public ISource<T> Change => myChange;

    public JetBrains.Core.Maybe<T> Maybe => myHasValue ? new JetBrains.Core.Maybe<T>(myValue) : JetBrains.Core.Maybe<T>.None;

    public void Advise(Lifetime lifetime, Action<T> handler)
    {
      myChange.Advise(lifetime, handler);
      if (myHasValue && lifetime.IsAlive) handler(myValue);
    }

    protected override void Init(Lifetime lifetime)
    {
      myBindLifetime = lifetime;
      base.Init(lifetime);
      if (!mySetHere) return;
      Identify(myValue);
      Send(myValue);
      BindValue(myValue);
    }

    private Lifetime myBindLifetime;
    private LifetimeDefinition myValueLifetime;

    private void BindValue(T value)
    {
      myValueLifetime?.Terminate();
      myValueLifetime = null;
      if (!(value is IRdBindable bindable) || Proto == null) return;
      myValueLifetime = Lifetime.Define(myBindLifetime);
      bindable.Bind(myValueLifetime.Lifetime, this, "$");
    }

    private void Send(T value)
    {
      var proto = Proto;
      if (proto == null) return;
      var ctx = SerializationContext;
      proto.Wire.Send(RdId, writer => myWriteValue(ctx, writer, value));
    }

    public override void OnWireReceived(UnsafeReader reader)
    {
      mySetHere = false;
      Put(myReadValue(SerializationContext, reader));
    }

    private void Put(T value)
    {
      myValue = value;
      myHasValue = true;
      BindValue(value);
      myChange.Fire(value);
    }

    public override void Print(JetBrains.Rd.Util.PrettyPrinter printer)
    {
      if (myHasValue) myValue.PrintEx(printer);
      else printer.Print("<not set>");
    }

    /// <summary>The id, whether there is a value, then the value.</summary>
    public static RdProperty<T> Read(SerializationCtx ctx, UnsafeReader reader, CtxReadDelegate<T> readValue, CtxWriteDelegate<T> writeValue)
    {
      var id = RdId.Read(reader);
      var property = reader.ReadBool() ? new RdProperty<T>(readValue, writeValue, readValue(ctx, reader)) : new RdProperty<T>(readValue, writeValue);
      return property.WithId(id);
    }

    public static void Write(SerializationCtx ctx, UnsafeWriter writer, RdProperty<T> property)
    {
      property.RdId.Write(writer);
      writer.Write(property.myHasValue);
      if (property.myHasValue) property.myWriteValue(ctx, writer, property.myValue);
    }
  }
}
