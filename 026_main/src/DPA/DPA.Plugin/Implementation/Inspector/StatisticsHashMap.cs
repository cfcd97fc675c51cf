/*
 * Accumulates allocation amounts per 32-bit hash and reports when a hash's running total reaches a
 * threshold. Entries live in a chunked array with bucket chains through NextEntryIndex. Removed
 * entries go onto a free list threaded through the same field and are reused before fresh slots.
 * CheckStatistics looks the hash up and either adds to its total or inserts it, removing the entry
 * once the threshold is reached so counting starts over. When the array is full and cannot grow
 * past its size cap, all entries are discarded.
 */
using System.Runtime.InteropServices;
using DPA.Plugin.Util;
using JetBrains.Util;
using JetBrains.Util.DataStructures;

namespace DPA.Plugin.Implementation.Inspector
{
  public class StatisticsHashMap
  {
    /// <summary>
    /// Caps the entry count so the entry array's byte size stays within int range.
    /// </summary>
    private static readonly int ourMaxEntriesCount = int.MaxValue / Sizeof.Type<Entry>();

    [StructLayout(LayoutKind.Auto)]
    private struct Entry
    {
      public uint HashCode;
      public int NextEntryIndex;
      public int AllocationAmount;
    }

    /// <summary>
    /// Marks an empty bucket, the end of a chain and an empty free list.
    /// </summary>
    private const int EmptyIndex = -1;
    private readonly long myAllocationsAmountThreshold;
    private ChunkArray<Entry> myEntries;
    private ChunkArray<int> myHashToEntryIndex;
    /// <summary>
    /// Slots ever handed out from the front of the array; freed slots stay counted and come back
    /// through the free list.
    /// </summary>
    private int myEntriesUsed;
    /// <summary>
    /// Head of the free list of removed entries.
    /// </summary>
    private int myFirstFreeIndex;

    public StatisticsHashMap(long allocationsAmountThreshold)
    {
      myAllocationsAmountThreshold = allocationsAmountThreshold;
      Initialize(1);
    }

    private void Initialize(int capacity)
    {
      var primeCapacity = PrimeFinder.NextPrime(capacity);
      myHashToEntryIndex = new ChunkArray<int>(primeCapacity);
      myHashToEntryIndex.Fill(-1);
      myEntries = new ChunkArray<Entry>(primeCapacity);
      myEntriesUsed = 0;
      myFirstFreeIndex = -1;
    }

    /// <summary>
    /// Returns true when this hash's total including the new amount reaches the threshold. Example
    /// with threshold 100: amounts 40 and then 50 return false and leave 90 stored; a further 20
    /// gives 110, returns true and removes the entry, so the next call starts from zero. A single
    /// amount at or above the threshold returns true without storing anything.
    /// </summary>
    public bool CheckStatistics(uint hashCode, long allocationsAmount)
    {
      if (TryGetEntry(hashCode, out var entryIndex, out var prevIndex, out var hashIndex))
      {
        ref var entry = ref myEntries.GetByRef(entryIndex);
        if (entry.AllocationAmount + allocationsAmount >= myAllocationsAmountThreshold)
        {
          RemoveEntry(entryIndex, prevIndex, hashIndex);
          return true;
        }

        entry.AllocationAmount += (int)allocationsAmount;
        return false;
      }
      else
      {
        if (allocationsAmount >= myAllocationsAmountThreshold)
          return true;
        Add(hashCode, allocationsAmount, hashIndex);
        return false;
      }
    }

    /// <summary>
    /// Also returns the chain predecessor (-1 when the entry is the bucket head) and the bucket,
    /// which RemoveEntry needs to unlink and Add reuses on a miss.
    /// </summary>
    private bool TryGetEntry(uint hashCode, out int entryIndex, out int prevIndex, out int hashIndex)
    {
      hashIndex = GetHashIndex(hashCode);
      entryIndex = myHashToEntryIndex[hashIndex];
      prevIndex = -1;
      while (entryIndex != EmptyIndex)
      {
        var entry = myEntries[entryIndex];
        if (entry.HashCode == hashCode)
          return true;
        prevIndex = entryIndex;
        entryIndex = entry.NextEntryIndex;
      }

      return false;
    }

    /// <summary>
    /// Unlinks the entry from its chain, then pushes its slot onto the free list; the slot's old
    /// data stays until reused.
    /// </summary>
    private void RemoveEntry(int entryIndex, int prevIndex, int hashIndex)
    {
      ref var entry = ref myEntries.GetByRef(entryIndex);
      var next = entry.NextEntryIndex;
      if (prevIndex == EmptyIndex)
        myHashToEntryIndex[hashIndex] = next;
      else
        myEntries.GetByRef(prevIndex).NextEntryIndex = next;

      entry.NextEntryIndex = myFirstFreeIndex;
      myFirstFreeIndex = entryIndex;
    }

    private int GetHashIndex(uint hashCode)
    {
      return GetHashIndex(hashCode, myHashToEntryIndex.Length);
    }

    private static int GetHashIndex(uint hashCode, int capacity)
    {
      return (int)(hashCode % capacity);
    }

    /// <summary>
    /// Picks a slot from the free list first, then the next unused slot, then by growing the array,
    /// and finally by clearing everything. After growing or clearing, the bucket is recomputed
    /// because the bucket count changed.
    /// </summary>
    public void Add(uint hashCode, long allocationsAmount, int hashIndex)
    {
      int entryIndex;
      if (HasFreeEntryIndex)
      {
        entryIndex = GetFreeEntryIndex();
      }
      else if (myEntriesUsed != myEntries.Length)
      {
        entryIndex = GetLastEntryIndex();
      }
      else if (TryExpand())
      {
        TryExpand();
        hashIndex = GetHashIndex(hashCode);
        entryIndex = GetLastEntryIndex();
      }
      else
      {
        // Clearing drops every accumulated total.
        Cleanup();
        hashIndex = GetHashIndex(hashCode);
        entryIndex = GetLastEntryIndex();
      }

      myEntries[entryIndex] = new Entry
      {
        HashCode = hashCode,
        NextEntryIndex = myHashToEntryIndex[hashIndex],
        AllocationAmount = (int)allocationsAmount
      };
      myHashToEntryIndex[hashIndex] = entryIndex;
    }

    private int GetLastEntryIndex()
    {
      return myEntriesUsed++;
    }

    private bool HasFreeEntryIndex => myFirstFreeIndex != EmptyIndex;

    private int GetFreeEntryIndex()
    {
      var entryIndex = myFirstFreeIndex;
      myFirstFreeIndex = myEntries[entryIndex].NextEntryIndex;
      return entryIndex;
    }
    
    private void Cleanup()
    {
      Initialize(1);
    }

    private bool TryExpand()
    {
      // Target size is a prime from twice the used slot count; if it exceeds the cap, nothing
      // changes and false is returned.
      var newCapacity = PrimeFinder.NextPrime(myEntriesUsed * 2);
      if (newCapacity > ourMaxEntriesCount)
        return false;
      var newEntryReferences = new ChunkArray<int>(newCapacity);
      newEntryReferences.Fill(EmptyIndex);
      // Entries keep their indexes, so only the chains need rebuilding.
      ChunkArray<Entry>.Resize(ref myEntries, newCapacity);

      // Walks each old bucket's chain, saving the next index before relinking the current entry
      // into its new bucket; free-list slots sit in no bucket and keep their links.
      foreach (var referenceIndex in myHashToEntryIndex)
      {
        var entryIndex = referenceIndex;
        while (entryIndex != EmptyIndex)
        {
          ref var entry = ref myEntries.GetByRef(entryIndex);
          var nextEntryIndex = entry.NextEntryIndex;
          var hashIndex = GetHashIndex(entry.HashCode, newCapacity);
          entry.NextEntryIndex = newEntryReferences[hashIndex];
          newEntryReferences[hashIndex] = entryIndex;

          entryIndex = nextEntryIndex;
        }
      }

      myHashToEntryIndex = newEntryReferences;
      return true;
    }
  }
}
