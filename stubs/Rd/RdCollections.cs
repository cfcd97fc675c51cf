// Stand-in for Rd collections (JetBrains.Rd.Impl.RdList, RdMap): an item added or an entry set or removed on one side is
// sent to the other. A map's values may be entities of the model: the side that sets an entry gives the value its ids and
// binds it, the other side binds it under the ids read, each for as long as the entry lasts.
using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.Collections.Viewable;
using JetBrains.Lifetimes;
using JetBrains.Rd.Base;
using JetBrains.Serialization;

namespace JetBrains.Rd.Impl
{
  public class RdList<T> : RdReactiveBase, IViewableList<T>
  {
    private readonly List<T> myItems = new List<T>();
    private readonly CtxReadDelegate<T> myReadItem;
    private readonly CtxWriteDelegate<T> myWriteItem;

    public RdList(CtxReadDelegate<T> readItem, CtxWriteDelegate<T> writeItem)
    {
      myReadItem = readItem;
      myWriteItem = writeItem;
    }

    public void Add(T item)
    {
      var proto = Proto;
      if (proto != null)
      {
        var ctx = SerializationContext;
        proto.Wire.Send(RdId, writer => myWriteItem(ctx, writer, item));
      }
      lock (myItems) myItems.Add(item);
    }

    public override void OnWireReceived(UnsafeReader reader)
    {
      var item = myReadItem(SerializationContext, reader);
      lock (myItems) myItems.Add(item);
    }

    public IEnumerator<T> GetEnumerator()
    {
      lock (myItems) return new List<T>(myItems).GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>The id, then the items.</summary>
    public static RdList<T> Read(SerializationCtx ctx, UnsafeReader reader, CtxReadDelegate<T> readItem, CtxWriteDelegate<T> writeItem)
    {
      var list = new RdList<T>(readItem, writeItem).WithId(RdId.Read(reader));
      list.myItems.AddRange(readItem.Array()(ctx, reader));
      return list;
    }

    public static void Write(SerializationCtx ctx, UnsafeWriter writer, RdList<T> list)
    {
      list.RdId.Write(writer);
      lock (list.myItems) list.myWriteItem.Array()(ctx, writer, list.myItems.ToArray());
    }
  }

  public class RdMap<TKey, TValue> : RdReactiveBase, IViewableMap<TKey, TValue>
  {
    private const int Set = 0, Removed = 1;

    private readonly Dictionary<TKey, KeyValuePair<TValue, LifetimeDefinition>> myEntries = new Dictionary<TKey, KeyValuePair<TValue, LifetimeDefinition>>();
    private readonly Signal<KeyValuePair<TKey, TValue>> myAdded = new Signal<KeyValuePair<TKey, TValue>>();
    private readonly CtxReadDelegate<TKey> myReadKey;
    private readonly CtxWriteDelegate<TKey> myWriteKey;
    private readonly CtxReadDelegate<TValue> myReadValue;
    private readonly CtxWriteDelegate<TValue> myWriteValue;
    private Lifetime myBindLifetime = Lifetime.Eternal;

    public RdMap(CtxReadDelegate<TKey> readKey, CtxWriteDelegate<TKey> writeKey, CtxReadDelegate<TValue> readValue, CtxWriteDelegate<TValue> writeValue)
    {
      myReadKey = readKey;
      myWriteKey = writeKey;
      myReadValue = readValue;
      myWriteValue = writeValue;
    }

    protected override void Init(Lifetime lifetime)
    {
      myBindLifetime = lifetime;
      base.Init(lifetime);
    }

    public TValue this[TKey key]
    {
      get { lock (myEntries) return myEntries[key].Key; }
      set
      {
        var proto = Proto;
        if (value is IRdBindable bindable && proto != null) bindable.Identify(proto.Identities, proto.Identities.Next(RdId));
        if (proto != null)
        {
          var ctx = SerializationContext;
          proto.Wire.Send(RdId, writer =>
          {
            writer.Write(Set);
            myWriteKey(ctx, writer, key);
            myWriteValue(ctx, writer, value);
          });
        }
        Put(key, value);
      }
    }

    public bool Remove(TKey key)
    {
      var proto = Proto;
      if (proto != null)
      {
        var ctx = SerializationContext;
        proto.Wire.Send(RdId, writer =>
        {
          writer.Write(Removed);
          myWriteKey(ctx, writer, key);
        });
      }
      return Take(key);
    }

    public void View(Lifetime lifetime, Action<Lifetime, TKey, TValue> handler)
    {
      KeyValuePair<TKey, KeyValuePair<TValue, LifetimeDefinition>>[] present;
      lock (myEntries)
      {
        myAdded.Advise(lifetime, entry => ViewEntry(lifetime, entry.Key, handler));
        present = new List<KeyValuePair<TKey, KeyValuePair<TValue, LifetimeDefinition>>>(myEntries).ToArray();
      }
      foreach (var entry in present) ViewEntry(lifetime, entry.Key, handler);
    }

    private void ViewEntry(Lifetime lifetime, TKey key, Action<Lifetime, TKey, TValue> handler)
    {
      KeyValuePair<TValue, LifetimeDefinition> entry;
      lock (myEntries)
        if (!myEntries.TryGetValue(key, out entry)) return;
      var viewLifetime = Lifetime.Define(lifetime);
      entry.Value.Lifetime.OnTermination(viewLifetime.Terminate);
      handler(viewLifetime.Lifetime, key, entry.Key);
    }

    /// <summary>A change: whether the entry is set or removed, the key, then the value set.</summary>
    public override void OnWireReceived(UnsafeReader reader)
    {
      var ctx = SerializationContext;
      var op = reader.ReadInt();
      var key = myReadKey(ctx, reader);
      if (op == Removed) Take(key);
      else Put(key, myReadValue(ctx, reader));
    }

    private void Put(TKey key, TValue value)
    {
      Take(key);
      var entryLifetime = Lifetime.Define(myBindLifetime);
      lock (myEntries) myEntries[key] = new KeyValuePair<TValue, LifetimeDefinition>(value, entryLifetime);
      if (value is IRdBindable bindable && Proto != null) bindable.Bind(entryLifetime.Lifetime, this, $"[{key}]");
      myAdded.Fire(new KeyValuePair<TKey, TValue>(key, value));
    }

    private bool Take(TKey key)
    {
      KeyValuePair<TValue, LifetimeDefinition> entry;
      lock (myEntries)
      {
        if (!myEntries.TryGetValue(key, out entry)) return false;
        myEntries.Remove(key);
      }
      entry.Value.Terminate();
      return true;
    }

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
    {
      var entries = new List<KeyValuePair<TKey, TValue>>();
      lock (myEntries)
        foreach (var entry in myEntries) entries.Add(new KeyValuePair<TKey, TValue>(entry.Key, entry.Value.Key));
      return entries.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }
}
