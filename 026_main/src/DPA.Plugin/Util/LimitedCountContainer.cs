/*
 * Holds at most a fixed number of elements in a binary heap ordered by the given comparison. Add
 * pushes first, then pops once if the count exceeds the limit, and returns the popped element,
 * which can be the one just added.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Common.Util;

namespace DPA.Plugin.Util
{
    public class LimitedCountContainer<T> : IEnumerable<T>
    {
        private readonly int myCountLimit;
        private readonly BinaryHeap<T> myHeap;

        public LimitedCountContainer(int countLimit, [NotNull] Comparison<T> comparison)
        {
            myCountLimit = countLimit;
            myHeap = new BinaryHeap<T>(comparison);
        }

        public Maybe<T> Add(T element)
        {
            myHeap.Push(element);
            // Maybe<T>.Nothing means the limit was not exceeded and nothing was removed.
            return myHeap.Count > myCountLimit ? myHeap.Pop() : Maybe<T>.Nothing;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return myHeap.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return myHeap.GetEnumerator();
        }
    }
}
