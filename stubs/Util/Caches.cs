// Stand-in for JetBrains.Util.DataStructures.Caches.LifetimeAwareCache: a value lives while a lifetime that asked for it does.
using System;
using System.Collections.Generic;
using JetBrains.Lifetimes;

namespace JetBrains.Util.DataStructures.Caches
{
  public class LifetimeAwareCache<TKey, TValue>
  {
    private readonly Lifetime myLifetime;
    private readonly Dictionary<TKey, Entry> myEntries = new Dictionary<TKey, Entry>();

    public LifetimeAwareCache(Lifetime lifetime) { myLifetime = lifetime; }

    /// <summary>The factory gets the value's own lifetime: it ends when every lifetime that asked for the value has ended.</summary>
    public TValue GetOrCreate(Lifetime lifetime, TKey key, Func<Lifetime, TKey, TValue> factory)
    {
      Entry entry;
      lock (myEntries)
      {
        if (!myEntries.TryGetValue(key, out entry) || !entry.Definition.IsAlive)
        {
          var definition = new LifetimeDefinition(myLifetime);
          myEntries[key] = entry = new Entry(definition, factory(definition.Lifetime, key));
        }
        entry.Users++;
      }
      lifetime.OnTermination(() =>
      {
        lock (myEntries)
        {
          if (--entry.Users > 0) return;
          if (myEntries.TryGetValue(key, out var current) && current == entry) myEntries.Remove(key);
        }
        entry.Definition.Terminate();
      });
      return entry.Value;
    }

    private sealed class Entry
    {
      public Entry(LifetimeDefinition definition, TValue value) { Definition = definition; Value = value; }
      public LifetimeDefinition Definition { get; }
      public TValue Value { get; }
      public int Users;
    }
  }
}
