/*
 * Keeps a capped list of suspicions, placing each one by binary search on TotalAmount. Once an
 * insertion exceeds the cap, the entry past the cap is dropped and the amount of the new last
 * entry becomes a floor, so later suspicions below it are rejected before any search.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;

namespace DPA.Plugin.Implementation.SuspicionFilterService
{
  public class LimitedSuspicionList
  {
    private readonly List<Model.Runtime.Suspicion> mySuspicions = new List<Model.Runtime.Suspicion>();
    private readonly int mySuspicionCountLimit;
    /// <summary>
    /// Stays 0 until the cap is first exceeded, so until then every suspicion with a non-negative
    /// amount is admitted.
    /// </summary>
    private long myCurrentThreshold;

    /// <summary>
    /// Returns the internal list itself, not a copy, so callers see and can change the live
    /// contents.
    /// </summary>
    public List<Model.Runtime.Suspicion> Suspicions => mySuspicions;

    public LimitedSuspicionList(int suspicionCountLimit)
    {
      mySuspicionCountLimit = suspicionCountLimit;
      myCurrentThreshold = 0;
    }

    public void Add([NotNull] Model.Runtime.Suspicion suspicion)
    {
      // The test is strict, so an amount equal to the floor is still inserted.
      if (suspicion.TotalAmount < myCurrentThreshold)
        return;

      var index = BinarySearchUtil.BinarySearch(mySuspicions, left => suspicion.TotalAmount.CompareTo(left.TotalAmount));
      // A negative search result encodes the insertion point as -(point)-1; this turns it back
      // into the position where the suspicion belongs.
      if (index < 0)
        index = -index - 1;

      mySuspicions.Insert(index, suspicion);

      if (mySuspicions.Count > mySuspicionCountLimit)
      {
        // Only one entry is added per call, so removing the entry at the cap index brings the
        // count back to the limit.
        mySuspicions.RemoveAt(mySuspicionCountLimit);
        myCurrentThreshold = mySuspicions[mySuspicions.Count - 1].TotalAmount;
      }
    }
  }
}
