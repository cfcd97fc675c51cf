// Stand-in for Rd properties (JetBrains.Rd.Impl.RdProperty): a value set on one side reaches the handlers on this side
// and, written by the property's writer, the other side of the wire, where it becomes the value.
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

    public RdProperty(CtxReadDelegate<T> readValue, CtxWriteDelegate<T> writeValue)
    {
      myReadValue = readValue;
      myWriteValue = writeValue;
    }

    /// <summary>Nested values are not bound as entities: the stand-in's values never are, so this changes nothing.</summary>
    public bool OptimizeNested { get; set; }

    public T Value
    {
      get => myValue;
      set
      {
        if (myHasValue && EqualityComparer<T>.Default.Equals(myValue, value)) return;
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
  }
}
