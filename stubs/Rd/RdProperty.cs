// Stand-in for Rd properties (JetBrains.Rd.Impl.RdProperty): a value set on one side becomes the property's value there
// and, written by the property's writer, on the other side of the wire, reaching the handlers of both; a handler advised
// later gets the value first. Within a model's entity the property travels with its id and value.
using System;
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

    /// <summary>Nested values are not bound as entities: the stand-in's values never are, so this changes nothing.</summary>
    public bool OptimizeNested { get; set; }

    public T Value
    {
      get => myValue;
      set
      {
        if (myHasValue && Equals(myValue, value)) return;
        var proto = Proto;
        if (proto != null)
        {
          var ctx = SerializationContext;
          proto.Wire.Send(RdId, writer => myWriteValue(ctx, writer, value));
        }
        Change(value);
      }
    }

    public void Advise(Lifetime lifetime, Action<T> handler)
    {
      myChange.Advise(lifetime, handler);
      if (myHasValue && lifetime.IsAlive) handler(myValue);
    }

    public override void OnWireReceived(UnsafeReader reader) => Change(myReadValue(SerializationContext, reader));

    private void Change(T value)
    {
      myValue = value;
      myHasValue = true;
      myChange.Fire(value);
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
