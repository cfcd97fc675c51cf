// Stand-in for Rd collections (JetBrains.Rd.Impl.RdList, RdMap): an item inserted or removed, or an entry set or removed, on
// one side is sent to the other. Items and values may be entities of the model: the side that adds them gives them their
// ids and binds them, the other side binds them under the ids read, each for as long as it stays.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Collections.Viewable;
using JetBrains.Lifetimes;
using JetBrains.Rd.Base;
using JetBrains.Serialization;

namespace JetBrains.Rd.Impl
{
  public class RdList<T> : RdReactiveBase, IViewableList<T>
  {
    private const int Inserted = 0, Removed = 1;

    private readonly List<T> myItems = new List<T>();
    private readonly List<LifetimeDefinition> myItemLifetimes = new List<LifetimeDefinition>();
    private readonly Signal<ListEvent<T>> myChange = new Signal<ListEvent<T>>();
    private readonly CtxReadDelegate<T> myReadItem;
    private readonly CtxWriteDelegate<T> myWriteItem;
    private Lifetime myBindLifetime = Lifetime.Eternal;

    public RdList(CtxReadDelegate<T> readItem, CtxWriteDelegate<T> writeItem)
    {
      myReadItem = readItem;
      myWriteItem = writeItem;
    }

    protected override void Init(Lifetime lifetime)
    {
      myBindLifetime = lifetime;
      base.Init(lifetime);
      lock (myItems)
        for (var i = 0; i < myItems.Count; i++) BindItem(i);
    }

    public int Count
    {
      get { lock (myItems) return myItems.Count; }
    }

    public bool IsReadOnly => false;

    public T this[int index]
    {
      get { lock (myItems) return myItems[index]; }
      set
      {
        RemoveAt(index);
        Insert(index, value);
      }
    }

    public void Add(T item) => Insert(Count, item);

    /// <summary>The item goes to the other side too; an entity of the model is identified and bound for as long as it stays.</summary>
    public void Insert(int index, T item)
    {
      var proto = Proto;
      if (item is IRdBindable bindable && proto != null) bindable.Identify(proto.Identities, proto.Identities.Next(RdId));
      Send(writer =>
      {
        writer.Write(Inserted);
        writer.Write(index);
        myWriteItem(SerializationContext, writer, item);
      });
      Put(index, item);
    }

    public void RemoveAt(int index)
    {
      Send(writer =>
      {
        writer.Write(Removed);
        writer.Write(index);
      });
      Take(index);
    }

    public bool Remove(T item)
    {
      var index = IndexOf(item);
      if (index < 0) return false;
      RemoveAt(index);
      return true;
    }

    public void Clear()
    {
      for (var count = Count; count > 0; count--) RemoveAt(count - 1);
    }

    public int IndexOf(T item)
    {
      lock (myItems) return myItems.IndexOf(item);
    }

    public bool Contains(T item) => IndexOf(item) >= 0;

    public void CopyTo(T[] array, int arrayIndex)
    {
      lock (myItems) myItems.CopyTo(array, arrayIndex);
    }

    public override void Print(JetBrains.Rd.Util.PrettyPrinter printer) => this.ToList().PrintEx(printer);

    /// <summary>Tells each change, an item added or removed at its index.</summary>
    public void Advise(Lifetime lifetime, Action<ListEvent<T>> handler) => myChange.Advise(lifetime, handler);

    /// <summary>Runs the handler for each item, present or to come, with a lifetime that ends when the item goes.</summary>
    public void View(Lifetime lifetime, Action<Lifetime, T> handler)
    {
      foreach (var item in this) ViewItem(lifetime, item, handler);
      Advise(lifetime, change =>
      {
        if (change.Kind == AddRemove.Add) ViewItem(lifetime, change.Value, handler);
      });
    }

    private void ViewItem(Lifetime lifetime, T item, Action<Lifetime, T> handler)
    {
      var itemLifetime = Lifetime.Define(lifetime);
      myChange.Advise(itemLifetime.Lifetime, change =>
      {
        if (change.Kind == AddRemove.Remove && Equals(change.Value, item)) itemLifetime.Terminate();
      });
      handler(itemLifetime.Lifetime, item);
    }

    private void Send(Action<UnsafeWriter> write)
    {
      var proto = Proto;
      if (proto != null) proto.Wire.Send(RdId, write);
    }

    /// <summary>A change: inserted or removed, the index, then the item inserted.</summary>
    public override void OnWireReceived(UnsafeReader reader)
    {
      var op = reader.ReadInt();
      var index = reader.ReadInt();
      if (op == Removed) Take(index);
      else Put(index, myReadItem(SerializationContext, reader));
    }

    private void Put(int index, T item)
    {
      lock (myItems)
      {
        myItems.Insert(index, item);
        myItemLifetimes.Insert(index, null);
        BindItem(index);
      }
      myChange.Fire(new ListEvent<T>(AddRemove.Add, index, item));
    }

    /// <summary>An entity added before the list was bound gets its ids now; one read from the wire has them.</summary>
    private void BindItem(int index)
    {
      if (!(myItems[index] is IRdBindable bindable) || Proto == null) return;
      if (bindable.RdId.Equals(RdId.Nil)) bindable.Identify(Proto.Identities, Proto.Identities.Next(RdId));
      myItemLifetimes[index] = Lifetime.Define(myBindLifetime);
      bindable.Bind(myItemLifetimes[index].Lifetime, this, $"[{index}]");
    }

    private void Take(int index)
    {
      T item;
      lock (myItems)
      {
        item = myItems[index];
        myItemLifetimes[index]?.Terminate();
        myItems.RemoveAt(index);
        myItemLifetimes.RemoveAt(index);
      }
      myChange.Fire(new ListEvent<T>(AddRemove.Remove, index, item));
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
      list.myItemLifetimes.AddRange(new LifetimeDefinition[list.myItems.Count]);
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
