// Stand-in for JetBrains.Collections.Viewable collections: a list that tells each item inserted or removed at its index,
// and a map whose entries are viewed, each for a lifetime that lasts until the entry is removed.
using System;
using System.Collections.Generic;
using JetBrains.Lifetimes;

namespace JetBrains.Collections.Viewable
{
  public interface IViewableList<T> : IList<T>, ISource<ListEvent<T>>
  {
    /// <summary>Runs the handler for each item, present or to come, with a lifetime that ends when the item goes.</summary>
    void View(Lifetime lifetime, Action<Lifetime, T> handler);
  }

  public sealed class ListEvent<T>
  {
    public ListEvent(AddRemove kind, int index, T value)
    {
      Kind = kind;
      Index = index;
      Value = value;
    }

    public AddRemove Kind { get; }
    public int Index { get; }
    public T Value { get; }

    public override string ToString() => $"{Kind} [{Index}] {JetBrains.Rd.Base.PrintableEx.PrintToString(Value)}";
  }

  public interface IViewableMap<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
  {
    /// <summary>Setting an entry replaces the one under the key: its view's lifetime ends, a new view begins.</summary>
    TValue this[TKey key] { get; set; }

    bool Remove(TKey key);

    /// <summary>Runs the handler for each entry, present or to come, with a lifetime that ends when the entry goes.</summary>
    void View(Lifetime lifetime, Action<Lifetime, TKey, TValue> handler);
  }
}
