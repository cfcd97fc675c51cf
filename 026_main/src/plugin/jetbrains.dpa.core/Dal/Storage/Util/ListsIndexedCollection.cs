/*
 * Stores many singly linked lists in one chunked array of elements, and each list is identified by
 * the index of its head slot. Freed slots are chained through NextValueIndex, and Alloc reuses
 * them before growing the array. The List struct is a lightweight view over a head index. Its Add
 * and Delete change the shared storage and return an array snapshot of the list after the change.
 */
using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util.dataStructures;
using JetBrains.Util.DataStructures;

namespace DPA.Plugin.Dal.Storage.Impl.Util
{
    public class ListsIndexedCollection<T>
    {
        /// <summary>
        /// Starts a new one-element list and returns its head index, which is the handle later
        /// passed to the indexer.
        /// </summary>
        public int CreateListIndex(T value)
        {
            return Alloc(value);
        }

        /// <summary>
        /// Creates a view only and touches no storage, so the index should come from
        /// CreateListIndex.
        /// </summary>
        public List this[int index] => new List(this, index);

        private readonly ChunkList<Element> myElements = new ChunkList<Element>(4);
        /// <summary>
        /// Head of the chain of freed slots, or -1 when there are none.
        /// </summary>
        private int myFirstEmptyIndex = -1;

        private int Alloc(T value)
        {
            // For example, if slot 5 and then slot 2 are freed, the chain is 2 then 5, so the next
            // two Alloc calls return 2 and then 5.
            if (myFirstEmptyIndex == -1)
                return myElements.Add(new Element(value));

            var idx = myFirstEmptyIndex;
            myFirstEmptyIndex = myElements[myFirstEmptyIndex].NextValueIndex;
            myElements[idx] = new Element(value);
            return idx;
        }

        /// <summary>
        /// The freed slot's value is reset to default, so the slot no longer holds the old value.
        /// </summary>
        private void Free(int index)
        {
            // set first empty chunk index to NextValueIndex of this chunk
            // NextValueIndex of this chunk is set to previous first empty chunk index
            myElements[index] = new Element(default(T), myFirstEmptyIndex);
            myFirstEmptyIndex = index;
        }

        /// <summary>
        /// Element is immutable, so relinking a slot means writing a whole new Element with the
        /// kept value and the new next index.
        /// </summary>
        private readonly struct Element
        {
            public Element(T value)
            {
                Value = value;
                NextValueIndex = -1;
            }

            public Element(T value, int next)
            {
                Value = value;
                NextValueIndex = next;
            }

            public readonly T Value;
            public readonly int NextValueIndex;
        }

        public readonly struct List : IEnumerable<T>
        {
            private readonly ListsIndexedCollection<T> myIndexedCollection;
            private readonly int myFirstIndex;

            public List(ListsIndexedCollection<T> indexedCollection, int firstIndex)
            {
                myIndexedCollection = indexedCollection;
                myFirstIndex = firstIndex;
            }

            public IEnumerator<T> GetEnumerator()
            {
                return new Enumerator(this);
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            public T[] Delete(T value)
            {
                var elements = myIndexedCollection.myElements;
                var result = new FrugalLocalList<T>();
                // To remove the head, the second element is copied into the head slot and its old
                // slot is freed, so the list keeps its head index and existing handles stay valid.
                // If the head is the only element, its slot is freed and an empty array is
                // returned.
                if (elements[myFirstIndex].Value.Equals(value))
                {
                    var nextIndex = elements[myFirstIndex].NextValueIndex;
// set last chunk index  to free chunks list
                    if (nextIndex == -1)
                        myIndexedCollection.Free(myFirstIndex);
                    else
                    {
                        elements[myFirstIndex] = elements[nextIndex];
                        myIndexedCollection.Free(nextIndex);
                        var index = myFirstIndex;
                        while (index != -1)
                        {
                            result.Add(elements[index].Value);
                            index = elements[index].NextValueIndex;
                        }
                    }
                }
                else
                {
                    // Walks with current one step behind next until next holds the value,
                    // collecting the values before that point. Current then takes next's successor
                    // as its own next, which unlinks next.
                    var current = myFirstIndex;
                    var next = elements[current].NextValueIndex;
                    while (!elements[next].Value.Equals(value))
                    {
                        result.Add(elements[current].Value);
                        current = next;
                        next = elements[next].NextValueIndex;
                    }

                    elements[current] = new Element(elements[current].Value, elements[next].NextValueIndex);
// set last chunk index  to free chunks list
                    myIndexedCollection.Free(next);
                    // For example, deleting B from A, B, C: the walk stops with current at A and
                    // next at B. A is relinked to C, B's slot is freed, and the result is [A, C].
                    while (current != -1)
                    {
                        result.Add(elements[current].Value);
                        current  = elements[current].NextValueIndex;
                    }
                }

                return result.ToArray();
            }

            public T[] Add(T value)
            {
                var result = new FrugalLocalList<T>(2);
                var index = myFirstIndex;
                var elements = myIndexedCollection.myElements;
                // Walks to the tail and collects every value, because the new element is linked
                // after the last one.
                for (; elements[index].NextValueIndex != -1; index = elements[index].NextValueIndex)
                    result.Add(elements[index].Value);

                result.Add(elements[index].Value);
                var newIndex = myIndexedCollection.Alloc(value);
                result.Add(value);
                // The old tail is rewritten with its same value and the new slot as its next,
                // which appends the new element.
                elements[index] = new Element(elements[index].Value, newIndex);
                return result.ToArray();
            }

            public struct Enumerator : IEnumerator<T>
            {
                private readonly ChunkList<Element> myElements;
                private readonly int myFirstIndex;
                private int myCurrentIndex;

                public Enumerator(List list)
                {
                    myElements = list.myIndexedCollection.myElements;
                    myFirstIndex = list.myFirstIndex;
                    myCurrentIndex = -1;
                }

                public void Dispose()
                {
                }

                public bool MoveNext()
                {
                    // Enumeration starts before the head. The first MoveNext moves to the head,
                    // and later calls follow NextValueIndex until it is -1.
                    myCurrentIndex = myCurrentIndex == -1 ? myFirstIndex : myElements[myCurrentIndex].NextValueIndex;
                    return myCurrentIndex != -1;
                }

                public void Reset()
                {
                    myCurrentIndex = -1;
                }

                public T Current => myElements[myCurrentIndex].Value;

                object IEnumerator.Current => Current;
            }
        }
    }
}
