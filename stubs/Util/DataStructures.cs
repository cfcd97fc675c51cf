// Stand-in for the JetBrains.Util data structures the parts call: a list addressed by the index Add gives, a small
// list that lives on the stack, and a hash map.
using System.Collections.Generic;

namespace JetBrains.Util.DataStructures
{
  public class ChunkList<T>
  {
    private readonly List<T> myItems;

    public ChunkList(int capacity) { myItems = new List<T>(capacity); }

    /// <returns>the index of the item</returns>
    public int Add(T item)
    {
      myItems.Add(item);
      return myItems.Count - 1;
    }

    public T this[int index]
    {
      get => myItems[index];
      set => myItems[index] = value;
    }
  }

  /// <summary>A hash map kept in chunks, for many entries; here a dictionary.</summary>
  public class ChunkHashMap<TKey, TValue> : Dictionary<TKey, TValue>
  {
  }
}

namespace JetBrains.Util.dataStructures
{
  public struct FrugalLocalList<T>
  {
    private List<T> myItems;

    public FrugalLocalList(int capacity) { myItems = new List<T>(capacity); }

    public void Add(T item) => (myItems ?? (myItems = new List<T>())).Add(item);
    public T[] ToArray() => myItems?.ToArray() ?? new T[0];
  }
}
