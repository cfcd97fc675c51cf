/*
 * Maps inclusive ulong ranges to values. Addresses are grouped into buckets by address >> 14, and
 * each bucket keeps a list, ordered by Start, of the intervals that touch it. An interval spanning
 * several buckets is stored in each of them. Inserting removes the intervals it overlaps in each
 * bucket it touches, and lookup searches only the queried address's bucket.
 */
using System.Collections.Generic;
using JetBrains.Util;

namespace DPA.Plugin.Implementation.Inspector
{
  public class IntervalMap<TValue>
  {
    public struct Interval
    {
      public readonly ulong Start, End;
      public readonly TValue Value;

      public Interval(ulong start, ulong end, TValue value)
      {
        Start = start;
        End = end;
        Value = value;
      }
    }

    private readonly Dictionary<ulong, List<Interval>> myData = new Dictionary<ulong, List<Interval>>();
    /// <summary>
    /// Each bucket covers 2^14 = 16384 addresses; for example, address 262149 falls in bucket 16.
    /// </summary>
    private const int PositionSplitBits = 14;

    public void Insert(ulong start, ulong end, TValue value)
    {
      var subRangeIndex0 = GetBucketNumber(start);
      var subRangeIndex1 = GetBucketNumber(end);
      var interval = new Interval(start, end, value);
      // For an interval spanning buckets: in the first bucket, everything from the first interval
      // ending at or after start is dropped and the new one is appended. Buckets strictly between
      // are fully covered, so they are cleared. In the last bucket, everything starting at or
      // before end is dropped and the new one is put at the front.
      if (subRangeIndex0 != subRangeIndex1)
      {
        var subRange0 = GetBucket(subRangeIndex0);
        var binarySearchResult = subRange0.BinarySearch(start, element => element.End);
        var i0 = binarySearchResult.NearestIndexNotBelowTargetOrCount;
        subRange0.RemoveRange(i0, subRange0.Count - i0);
        subRange0.Add(interval);

        for (var rangeIndex = subRangeIndex0 + 1; rangeIndex < subRangeIndex1; rangeIndex++)
        {
          var subRange = GetBucket(rangeIndex);
          subRange.Clear();
          subRange.Add(interval);
        }

        var subRange1 = GetBucket(subRangeIndex1);
        binarySearchResult = subRange1.BinarySearch(end, element => element.Start);
        var i1 = binarySearchResult.NearestIndexNotAboveTargetOrMinus1;
        subRange1.RemoveRange(0, i1 + 1);
        subRange1.Insert(0, interval);
      }
      else
      {
        var subRange = GetBucket(subRangeIndex0);
        // Example: with [10-20],[30-40],[50-60], inserting 35-55 gives i0 = 1 and i1 = 2, so two
        // entries are replaced, leaving [10-20],[35-55]. Inserting 22-25 gives i0 = 1 and i1 = 0,
        // so nothing is removed.
        var binarySearchResult = subRange.BinarySearch(start, element => element.End);
        int i0 = binarySearchResult.NearestIndexNotBelowTargetOrCount;

        binarySearchResult = subRange.BinarySearch(end, element => element.Start);
        int i1 = binarySearchResult.NearestIndexNotAboveTargetOrMinus1;
        subRange.RemoveRange(i0, i1 + 1 - i0);
        subRange.Insert(i0, interval);
      }
    }

    public bool TryGetInterval(ulong instructionPointer, out Interval interval)
    {
      // An interval that reaches in from an earlier bucket is stored here too. The candidate is
      // the last interval starting at or before the pointer, and it is accepted only if its
      // inclusive End covers the pointer.
      if (myData.TryGetValue(GetBucketNumber(instructionPointer), out var subRange))
      {
        var index = subRange.BinarySearch(instructionPointer, f => f.Start).NearestIndexNotAboveTargetOrMinus1;
        if (index >= 0 && instructionPointer <= subRange[index].End)
        {
          interval = subRange[index];
          return true;
        }
      }

      interval = default;
      return false;
    }

    private List<Interval> GetBucket(ulong bucketNumber)
    {
      if (!myData.TryGetValue(bucketNumber, out var result))
        myData.Add(bucketNumber, result = new List<Interval>());
      return result;
    }

    private static ulong GetBucketNumber(ulong address)
    {
      return address >> PositionSplitBits;
    }
  }
}
