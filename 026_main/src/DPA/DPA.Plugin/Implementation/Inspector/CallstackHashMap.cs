/*
 * Deduplicates call stacks by a 32-bit hash before touching the forest. Buckets are a prime-sized
 * array of head indexes into an append-only entry list, and entries chain through NextEntryIndex;
 * each entry remembers the forest node of one stack. A lookup walks the bucket chain and confirms
 * hash matches with CallstackForest.IsEqual, since different stacks can share a hash. On a miss it
 * merges the stack into the forest and adds an entry. The bucket array is rebuilt larger once the
 * entry count reaches its size.
 */
using System.Runtime.InteropServices;
using DPA.Plugin.Model.Runtime;
using DPA.Plugin.Util;
using JetBrains.Util.DataStructures;

namespace DPA.Plugin.Implementation.Inspector
{
  public class CallstackHashMap
  {
    private readonly CallstackForest myTree;

    /// <summary>
    /// Entries are never removed, so an entry index stays valid across Expand.
    /// </summary>
    private ChunkList<Entry> myEntries;
    /// <summary>
    /// -1 marks an empty bucket or the end of a chain.
    /// </summary>
    private ChunkArray<int> myHashToEntryIndex;

    public CallstackHashMap(CallstackForest tree)
    {
      myTree = tree;
      Initialize(1);
    }

    private int GetHashIndex(uint stackTraceHash)
    {
      return GetHashIndex(stackTraceHash, myHashToEntryIndex.Length);
    }

    private static int GetHashIndex(uint stackTraceHash, int capacity)
    {
      // Hash modulo bucket count; for example hash 20 with 7 buckets lands in bucket 6.
      return (int)(stackTraceHash % capacity);
    }

    /// <summary>
    /// Reports only that some entry with this exact hash exists, without comparing frames; the hint
    /// is that entry's index.
    /// </summary>
    public bool ContainsHash(uint stackTraceHash, out int entryHint)
    {
      var hashIndex = GetHashIndex(stackTraceHash);
      var entryIndex = myHashToEntryIndex[hashIndex];
      while (entryIndex >= 0)
      {
        ref var currentEntry = ref myEntries.GetByRef(entryIndex);
        if (currentEntry.StackTraceHash == stackTraceHash)
        {
          entryHint = entryIndex;
          return true;
        }

        entryIndex = currentEntry.NextEntryIndex;
      }

      entryHint = -1;
      return false;
    }

    public bool TryAdd(uint stackTraceHash, SubArray<RuntimeStackFrame> stacktrace, out int treeNodeIndex)
    {
      var hashIndex = GetHashIndex(stackTraceHash);
      // The stack is merged before the table may grow, so a refused merge leaves the table
      // unchanged.
      treeNodeIndex = myTree.Merge(stacktrace);
      if (treeNodeIndex == -1)
        return false;
      // Keeps at most one entry per bucket on average; after growing, the bucket is recomputed
      // because the modulus changed.
      if (myEntries.Count == myHashToEntryIndex.Count)
      {
        Expand();
        hashIndex = GetHashIndex(stackTraceHash);
      }

      // The new entry becomes the head of its bucket's chain and points at the previous head.
      myEntries.Add(new Entry
      {
        StackTraceHash = stackTraceHash,
        NextEntryIndex = myHashToEntryIndex[hashIndex],
        TreeNodeIndex = treeNodeIndex
      });
      myHashToEntryIndex[hashIndex] = myEntries.Count - 1;
      return true;
    }

    /// <summary>
    /// Walks the chain from the hint. A miss, or equal hashes with different frames, falls through
    /// to TryAdd, so false only means the forest refused the stack.
    /// </summary>
    public bool TryGetTreeNodeIndex(int entryHint, uint stackTraceHash, SubArray<RuntimeStackFrame> stacktrace, out int treeNodeIndex)
    {
      var entryIndex = entryHint;
      while (entryIndex >= 0)
      {
        var entry = myEntries[entryIndex];
        if (entry.StackTraceHash == stackTraceHash)
        {
          if (myTree.IsEqual(entry.TreeNodeIndex, stacktrace))
          {
            treeNodeIndex = entry.TreeNodeIndex;
            return true;
          }
        }

        entryIndex = entry.NextEntryIndex;
      }

      return TryAdd(stackTraceHash, stacktrace, out treeNodeIndex);
    }

    /// <summary>
    /// Starts the walk at the head of this hash's bucket.
    /// </summary>
    public bool TryGetTreeNodeIndex(uint stackTraceHash, SubArray<RuntimeStackFrame> stacktrace, out int treeNodeIndex)
    {
      var hashIndex = GetHashIndex(stackTraceHash);
      var entryHint = myHashToEntryIndex[hashIndex];
      return TryGetTreeNodeIndex(entryHint, stackTraceHash, stacktrace, out treeNodeIndex);
    }

    [StructLayout(LayoutKind.Auto)]
    private struct Entry
    {
      public uint StackTraceHash;
      public int NextEntryIndex;
      public int TreeNodeIndex;
    }

    /// <summary>
    /// Rounds the requested size up through PrimeFinder; the constructor starts at one bucket and
    /// Expand grows from there.
    /// </summary>
    private void Initialize(int capacity)
    {
      var primeCapacity = PrimeFinder.NextPrime(capacity);
      myHashToEntryIndex = new ChunkArray<int>(primeCapacity);
      myHashToEntryIndex.Fill(-1);
      myEntries = new ChunkList<Entry>(primeCapacity);
    }

    /// <summary>
    /// Rehashes every entry into a prime bucket count derived from twice the entry count, relinking
    /// chains in place. Entries are not moved, so tree-node and entry indexes stored elsewhere
    /// remain valid.
    /// </summary>
    private void Expand()
    {
      var newCapacity = PrimeFinder.NextPrime(myEntries.Count * 2);
      var newEntryReferences = new ChunkArray<int>(newCapacity);
      newEntryReferences.Fill(-1);
      for (var i = 0; i < myEntries.Count; i++)
      {
        ref var entry = ref myEntries.GetByRef(i);
        var hashIndex = GetHashIndex(entry.StackTraceHash, newCapacity);
        entry.NextEntryIndex = newEntryReferences[hashIndex];
        newEntryReferences[hashIndex] = i;
      }

      myHashToEntryIndex = newEntryReferences;
    }
  }
}
