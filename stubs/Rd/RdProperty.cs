// Stand-in for Rd properties (JetBrains.Rd.Impl.RdProperty): a value that comes over the wire becomes the property's
// value and reaches its handlers; a handler advised later gets the value first.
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
    private T myValue;
    private bool myHasValue;

    public RdProperty(CtxReadDelegate<T> readValue, CtxWriteDelegate<T> writeValue) { myReadValue = readValue; }

    /// <summary>Nested values are not bound as entities: the stand-in's values never are, so this changes nothing.</summary>
    public bool OptimizeNested { get; set; }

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
