/*
 * Wraps a binary search's raw result, which is either the hit index or the bitwise complement of
 * the insertion point, and derives neighbouring indices and insertion from it.
 */
using System;
using System.Collections.Generic;

namespace JetBrains.Launcher.Msil.BorrowFromShell
{
  internal struct BinarySearchResult<TItem>
  {
    public readonly IList<TItem> Items;
    public readonly int RawResult;

    public BinarySearchResult(IList<TItem> items, int rawresult)
    {
      Items = items ?? throw new ArgumentNullException("items");
      RawResult = rawresult;
    }

    public int InsertAtIndex => NearestIndexNotBelowTargetOrCount;
    public bool IsHit => RawResult >= 0;

    public int NearestIndexNotAboveTargetOrFirst
    {
      get
      {
        if (RawResult >= 0)
          return RawResult;
        if (Items.Count == 0)
          throw new InvalidOperationException("The search had no results because the list was empty.");
        // Steps back one from the insertion point, clamped to 0. For example, searching [10,20,30]
        // for 25 gives a raw result of ~2: this returns 1 (the 20), while the not-below index is 2
        // (the 30).
        var i = ~RawResult;
        return i == 0
          ? 0
          : i - 1;
      }
    }

    public int NearestIndexNotBelowTargetOrCount
    {
      get
      {
        if (RawResult >= 0)
          return RawResult;
        if (Items.Count == 0)
          return 0;
        return ~RawResult;
      }
    }

    public TItem NearestItemNotAboveTargetOrFirst => Items[NearestIndexNotAboveTargetOrFirst];

    /// <summary>
    /// Inserting at the insertion point keeps the searched list sorted; the method returns the
    /// index where the item went.
    /// </summary>
    public int InsertAt(TItem item)
    {
      var index = InsertAtIndex;
      Items.Insert(index, item);
      return index;
    }
  }
}
