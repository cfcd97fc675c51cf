// Stand-in for Rd properties (JetBrains.Rd.Impl.RdProperty): a value set on one side, or that comes over the wire,
// becomes the property's value and reaches its handlers; a handler advised later gets the value first. A value set on
// this side goes over the wire, when the property is bound (one set before is sent at binding).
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

    public T Value
    {
      get => myValue;
      set
      {
        if (myHasValue && EqualityComparer<T>.Default.Equals(myValue, value)) return;
        mySetHere = true;
        Send(value);
        Change(value);
      }
    }

    /// <summary>Nested values are not bound as entities: the stand-in's values never are, so this changes nothing.</summary>
    public bool OptimizeNested { get; set; }

    public void Advise(Lifetime lifetime, Action<T> handler)
    {
      myChange.Advise(lifetime, handler);
      if (myHasValue && lifetime.IsAlive) handler(myValue);
    }

    protected override void Init(Lifetime lifetime)
    {
      base.Init(lifetime);
      if (mySetHere) Send(myValue);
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
      Change(myReadValue(SerializationContext, reader));
    }

    private void Change(T value)
    {
      myValue = value;
      myHasValue = true;
      myChange.Fire(value);
    }
  }
}
