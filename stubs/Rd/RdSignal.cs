// Stand-in for Rd signals (JetBrains.Rd.Impl.RdSignal): a value fired on one side reaches the handlers on this side and,
// written by the signal's writer, those on the other side of the wire.
using System;
using JetBrains.Collections.Viewable;
using JetBrains.Lifetimes;
using JetBrains.Rd.Base;
using JetBrains.Serialization;

namespace JetBrains.Rd.Impl
{
  public class RdSignal<T> : RdReactiveBase, ISignal<T>
  {
    private readonly Signal<T> mySignal = new Signal<T>();
    private readonly CtxReadDelegate<T> myReadValue;
    private readonly CtxWriteDelegate<T> myWriteValue;

    public RdSignal(CtxReadDelegate<T> readValue, CtxWriteDelegate<T> writeValue)
    {
      myReadValue = readValue;
      myWriteValue = writeValue;
    }

    public void Fire(T value)
    {
      var proto = Proto;
      if (proto != null)
      {
        var ctx = SerializationContext;
        proto.Wire.Send(RdId, writer => myWriteValue(ctx, writer, value));
      }
      mySignal.Fire(value);
    }

    public void Advise(Lifetime lifetime, Action<T> handler) => mySignal.Advise(lifetime, handler);

    public override void OnWireReceived(UnsafeReader reader) => mySignal.Fire(myReadValue(SerializationContext, reader));

    public static RdSignal<T> Read(SerializationCtx ctx, UnsafeReader reader, CtxReadDelegate<T> readValue, CtxWriteDelegate<T> writeValue) =>
      new RdSignal<T>(readValue, writeValue).WithId(RdId.Read(reader));

    public static void Write(SerializationCtx ctx, UnsafeWriter writer, RdSignal<T> signal) => signal.RdId.Write(writer);
  }
}
