/*
 * Persists values under generated ids and deduplicates them. A second map, keyed by each value's
 * GetHashCode, holds the ids of all stored values with that hash. PersistIntern uses it to return
 * the existing id for an equal value instead of storing a copy. Both maps come from the storage
 * scope and have unlimited in-memory caches. Remove and the cleaning enumerator take the id out of
 * its hash bucket as well as the value map, then raise OnRemoved.
 */
using System;
using System.Linq;
using DPA.Plugin.Model.Id;
using JetBrains.Application.PersistentMap;
using JetBrains.Lifetimes;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Serialization;
using JetBrains.Util;
using JetBrains.Util.Caches;
using JetBrains.Util.PersistentMap;

namespace DPA.Plugin.Dal.Storage.Impl.Util
{
  public class PersistentHashMapStorage<TId, TValue> : IEntityStorage<TId, TValue>
    where TId : struct, IId
  {
    private readonly Func<TId> myIdGenerator;
    private readonly OptimizedPersistentSortedMap<TId, TValue> myValuePersistentMap;
    /// <summary>
    /// Several ids share a bucket when distinct values have the same hash.
    /// </summary>
    private readonly OptimizedPersistentSortedMap<int, TId[]> myHashPersistentMap; //hash-bucket for each entity


    public PersistentHashMapStorage(Lifetime lifetime, [NotNull] IStorageScope storageScope, string name,
      IUnsafeMarshaller<TId> idMarshaller, IUnsafeMarshaller<TValue> valueMarshaller, Func<TId> idGenerator)
    {
      if (storageScope == null) throw new ArgumentNullException(nameof(storageScope));

      myIdGenerator = idGenerator;

      var persistentValuePersistentMap = storageScope.GetMap(
        name + "Values", idMarshaller, valueMarshaller, true);

      var persistentHashPersistentMap = storageScope.GetMap(
        name + "Hashes", UnsafeMarshallers.IntMarshaller,
        UnsafeMarshallers.GetArrayMarshaller(idMarshaller.Unmarshal, idMarshaller.Marshal), true);

      myValuePersistentMap =
        new OptimizedPersistentSortedMap<TId, TValue>(lifetime, persistentValuePersistentMap)
        {Cache = new UnlimitedCache<TId, TValue>()};

      myHashPersistentMap =
        new OptimizedPersistentSortedMap<int, TId[]>(lifetime, persistentHashPersistentMap)
        {Cache = new UnlimitedCache<int, TId[]>()};
      OnRemoved = new Signal<TId>(lifetime, name);
    }

    public int Count => myValuePersistentMap.Count;

    public TId Persist(TValue value)
    {
      return PersistIntern(value).Id;
    }

    public PersistedItem<TId, TValue> PersistIntern(TValue value)
    {
      // Deduplication depends on the value type's GetHashCode and Equals agreeing: equal values
      // must hash alike, or a duplicate is stored under a new id.
      var hash = value.GetHashCode();
      TId id;
      if (myHashPersistentMap.TryGetValue(hash, out var hashBucket))
      {
        foreach (var hashBucketId in hashBucket)
        {
          // A bucket may hold an id whose value is no longer in the value map. That id is removed
          // from the bucket, and the lookup restarts on the updated bucket, which is one id
          // shorter.
          if (!myValuePersistentMap.TryGetValue(hashBucketId, out var enumeratedValue))
          {
            //remove hash mapping that is not valid anymore
            DeleteHash(hashBucketId, hash);
            return PersistIntern(value); //restart operation with updated bucket
          }

          if (enumeratedValue.Equals(value))
          {
            return new PersistedItem<TId, TValue>(hashBucketId, enumeratedValue);
          }
        }

        //if hashBucket not containes value, we add another TId to bucket 
        id = PersistValue(value);
        // The bucket array is replaced by a copy with the new id appended.
        myHashPersistentMap[hash] = hashBucket.Concat(id).ToArray();
      }
      else
      {
        id = PersistValue(value);
        myHashPersistentMap.Add(hash, new[] {id});
      }

      // Returns the value passed in, paired with its new id.
      return new PersistedItem<TId, TValue>(id, value);
    }

    public TValue Load(TId id)
    {
      return myValuePersistentMap[id];
    }

    public void Remove(TId id)
    {
      //delete from hash map
      DeleteHash(id, myValuePersistentMap[id].GetHashCode());


      //delete from value map
      myValuePersistentMap.Remove(id);

      OnRemoved.Fire(id);
    }


    private void DeleteHash(TId id, int hash)
    {
      // A missing bucket means there is nothing to delete. With several ids, every entry equal to
      // id is filtered out. A single-id bucket is removed only if it holds this id.
      if (!myHashPersistentMap.TryGetValue(hash, out var hashBucket)) return;

      //delete from id map
      if (hashBucket.Length > 1)
        myHashPersistentMap[hash] = hashBucket.Where(f => !f.Equals(id)).ToArray();
      else
      {
        if (hashBucket[0].Equals(id))
          myHashPersistentMap.Remove(hash);
      }
    }

    private TId PersistValue(TValue value)
    {
      var id = myIdGenerator();
      myValuePersistentMap.Add(id, value);
      return id;
    }

    public IKeyValueEnumerator<TId, TValue> GetCleaningEnumerator(Func<TId, bool> removeAllMatches)
    {
      var keyValueEnumerator = myValuePersistentMap.GetCleaningEnumerator(removeAllMatches);
      keyValueEnumerator.OnKeyMarkedForRemoval += id =>
      {
        //delete from hash map
        DeleteHash(id, myValuePersistentMap[id].GetHashCode());
        OnRemoved.Fire(id);
      };
      return keyValueEnumerator;
    }

    public ISignal<TId> OnRemoved { get; }
  }
}
