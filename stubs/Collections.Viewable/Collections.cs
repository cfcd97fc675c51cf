// Stand-in for JetBrains.Collections.Viewable collections: a list whose items are added, and a map whose entries are
// viewed, each for a lifetime that lasts until the entry is removed.
using System;
using System.Collections.Generic;
using JetBrains.Lifetimes;

namespace JetBrains.Collections.Viewable
{
  public interface IViewableList<T> : IEnumerable<T>
  {
    void Add(T item);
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
