// Stand-in for Rd's wire within one process: two ends, and a message sent on one end is handed at once to the entity
// with its id on the other end (kept until that entity is bound, as on any wire).
using System;
using JetBrains.Lifetimes;
using JetBrains.Serialization;

namespace JetBrains.Rd.Impl
{
  public sealed class InProcessWire : IWire
  {
    private readonly MessageBroker myBroker = new MessageBroker();
    private InProcessWire myOtherEnd;

    private InProcessWire() { }

    public static (InProcessWire, InProcessWire) CreatePair()
    {
      var first = new InProcessWire();
      var second = new InProcessWire { myOtherEnd = first };
      first.myOtherEnd = second;
      return (first, second);
    }

    public void Send(RdId id, Action<UnsafeWriter> writeMessage)
    {
      var writer = new UnsafeWriter();
      id.Write(writer);
      writeMessage(writer);
      myOtherEnd.myBroker.Dispatch(writer.ToArray());
    }

    public void Advise(Lifetime lifetime, IRdWireable entity) => myBroker.Advise(lifetime, entity);
  }
}
