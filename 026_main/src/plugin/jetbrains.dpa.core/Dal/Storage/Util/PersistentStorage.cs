/*
 * Stores values in one persistent map from the storage scope, fully cached in memory, under ids
 * from the supplied generator. Nothing is deduplicated: each Persist call creates a new id, even
 * for an equal value. OnRemoved fires for ids removed directly and for ids removed through the
 * cleaning enumerator.
 */
using System;
using DPA.Plugin.Model.Id;
using JetBrains.Application.PersistentMap;
using JetBrains.Lifetimes;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Util.Caches;
using JetBrains.Util.PersistentMap;

namespace DPA.Plugin.Dal.Storage.Impl.Util
{
    public class PersistentStorage<TId, TValue> : IEntityStorage<TId, TValue>
        where TId : struct, IId
    {
        [NotNull] private readonly Func<TId> myIDGenerator;
        [NotNull] private readonly OptimizedPersistentSortedMap<TId, TValue> myValuesMap;

        public PersistentStorage(Lifetime lifetime, [NotNull] IStorageScope storageScope,
            [NotNull] string name,
            [NotNull] IUnsafeMarshaller<TId> idMarshaller, [NotNull] IUnsafeMarshaller<TValue> valueMarshaller,
            [NotNull] Func<TId> idGenerator)
        {
            if (storageScope == null) throw new ArgumentNullException(nameof(storageScope));

            // The scope and the id generator are both checked at once, so a null argument fails at
            // construction rather than on the first Persist.
            myIDGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));

            var persistentMap = storageScope.GetMap(name + "Values", idMarshaller, valueMarshaller, true);
            myValuesMap = new OptimizedPersistentSortedMap<TId, TValue>(lifetime, persistentMap)
                { Cache = new UnlimitedCache<TId, TValue>() };
            OnRemoved = new Signal<TId>(lifetime, name);
        }

        public TId Persist(TValue value)
        {
            var id = myIDGenerator();
            // Indexer assignment writes the value under the generated id, replacing any value
            // already stored under it.
            myValuesMap[id] = value;
            return id;
        }

        public TValue Load(TId id)
        {
            return myValuesMap[id];
        }

        public void Update(TId id, TValue value)
        {
            // Replaces the value under an existing id. No secondary index is kept, so nothing else
            // needs updating.
            myValuesMap[id] = value;
        }

        public void Remove(TId id)
        {
            myValuesMap.Remove(id);
            // Subscribers are notified after the value has been removed from the map.
            OnRemoved.Fire(id);
        }
        
        public IKeyValueEnumerator<TId, TValue> GetEnumerator()
        {
            return myValuesMap.GetEnumerator(false);
        }
        
       public IKeyValueEnumerator<TId, TValue> GetCleaningEnumerator(Func<TId, bool> removeAllMatches)
        {
            var keyValueEnumerator = myValuesMap.GetCleaningEnumerator(removeAllMatches);
            // Each key the cleaning enumerator marks for removal raises OnRemoved, just as Remove
            // does.
            keyValueEnumerator.OnKeyMarkedForRemoval += id => { OnRemoved.Fire(id); };
            return keyValueEnumerator;
        }

        public ISignal<TId> OnRemoved { get; }
        public int Count => myValuesMap.Count;
    }
}
