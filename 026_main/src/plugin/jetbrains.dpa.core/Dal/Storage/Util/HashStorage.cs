/*
 * Keeps a set of values for each integer hash in a supplied dictionary. Each bucket is an array
 * that is replaced, never changed in place, on add or delete. Buckets hold no duplicates, and
 * Delete removes a bucket's key once it is empty.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;

namespace DPA.Plugin.Dal.Storage.Impl.Util
{
    public class HashStorage<TValue>
    {
        [NotNull] private readonly IDictionary<int, TValue[]> myHashPersistentMap;

        public HashStorage([NotNull] IDictionary<int, TValue[]> hashPersistentMap)
        {
            myHashPersistentMap = hashPersistentMap;
        }

        public void Add(int hash, TValue value)
        {
            var hashBucket = Load(hash);
            if (hashBucket.Length == 0)
            {
                myHashPersistentMap[hash] = new[] { value };
                return;
            }

            // Duplicates are found with Array.IndexOf, which uses the values' Equals. If the value
            // is already present, the map is left untouched.
            if (Array.IndexOf(hashBucket, value) < 0)
                myHashPersistentMap[hash] = ArrayUtil.Add(hashBucket, value);
        }

        [NotNull]
        public TValue[] Load(int hash)
        {
            // Returns a shared empty array for an absent hash, so callers check Length instead of
            // null.
            return myHashPersistentMap.TryGetValue(hash, out var hashBucket)
                ? hashBucket
                : EmptyArray<TValue>.Instance;
        }

        public void Delete(int hash, TValue value)
        {
            var hashBucket = Load(hash);
            int idx;
            if ((idx = Array.IndexOf(hashBucket, value)) >= 0)
            {
                // Removing the last value drops the key, so Count counts only non-empty buckets.
                if (hashBucket.Length == 1)
                    myHashPersistentMap.Remove(hash);
                else
                    myHashPersistentMap[hash] = ArrayUtil.RemoveAt(hashBucket, idx);
            }
        }

        public int Count => myHashPersistentMap.Count;
    }
}
