// Stand-in for Rd properties (JetBrains.Rd.Impl.RdProperty): a value set on one side, or that comes over the wire,
// becomes the property's value and reaches its handlers; a handler advised later gets the value first. A value set on
// this side goes over the wire, when the property is bound (one set before is sent at binding). Within a model's entity
// the property travels with its id and value. A value that is an entity of the model is bound under the property on
// both sides (given its ids by the side that sets it) until the next value.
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
    private Lifetime myBindLifetime;
    private LifetimeDefinition myValueLifetime;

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
        BindValue(value, true);
        Send(value);
        Put(value);
      }
    }

    public ISource<T> Change => myChange;

    public JetBrains.Core.Maybe<T> Maybe => myHasValue ? new JetBrains.Core.Maybe<T>(myValue) : JetBrains.Core.Maybe<T>.None;

    /// <summary>Nested values are not bound as entities: the stand-in's values never are, so this changes nothing.</summary>
    public bool OptimizeNested { get; set; }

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
      BindValue(myValue, true);
      Send(myValue);
    }

    private void BindValue(T value, bool identify)
    {
      myValueLifetime?.Terminate();
      myValueLifetime = null;
      var proto = Proto;
      if (!(value is IRdBindable bindable) || proto == null) return;
      if (identify) bindable.Identify(proto.Identities, proto.Identities.Next(RdId));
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
      var value = myReadValue(SerializationContext, reader);
      BindValue(value, false);
      Put(value);
    }

    private void Put(T value)
    {
      myValue = value;
      myHasValue = true;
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
