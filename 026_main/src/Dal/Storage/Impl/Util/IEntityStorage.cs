/*
 * Generic store from id to value. Persist returns the id a value is stored under, Load and Remove
 * work by id, Count gives the size, and OnRemoved carries removed ids.
 */
using System;
using JetBrains.Application.PersistentMap;
using JetBrains.DataFlow;

namespace DPA.Plugin.Dal.Storage.Impl.Util {
  public interface IEntityStorage<TId, TValue> where TId : struct
  {
    int Count { get; }
    TId Persist(TValue value);
    TValue Load(TId id);
    void Remove(TId id);
    IKeyValueEnumerator<TId, TValue> GetCleaningEnumerator(Func<TId, bool> removeAllMatches);

    ISignal<TId> OnRemoved { get; }
  }
}
