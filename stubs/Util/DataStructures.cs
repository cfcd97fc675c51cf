// Stand-in for the JetBrains.Util data structures the parts call: a list addressed by the index Add gives, a small
// list that lives on the stack, a hash map, and user data held under typed keys.
using System;
using System.Collections.Generic;

namespace JetBrains.Util.DataStructures
{
  public class ChunkList<T> : IList<T>
  {
    private readonly List<T> myItems;

    public ChunkList(int capacity) { myItems = new List<T>(capacity); }
    public ChunkList(bool autoTrim) { myItems = new List<T>(); }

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

    public int Count => myItems.Count;
    public bool IsReadOnly => false;
    void ICollection<T>.Add(T item) => myItems.Add(item);
    public void Clear() => myItems.Clear();
    public bool Contains(T item) => myItems.Contains(item);
    public void CopyTo(T[] array, int arrayIndex) => myItems.CopyTo(array, arrayIndex);
    public bool Remove(T item) => myItems.Remove(item);
    public int IndexOf(T item) => myItems.IndexOf(item);
    public void Insert(int index, T item) => myItems.Insert(index, item);
    public void RemoveAt(int index) => myItems.RemoveAt(index);
    public IEnumerator<T> GetEnumerator() => myItems.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
  }

  /// <summary>A hash map kept in chunks, for many entries; here a dictionary.</summary>
  public class ChunkHashMap<TKey, TValue> : Dictionary<TKey, TValue>
  {
  }

  public class ChunkHashSet<T> : HashSet<T>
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

namespace JetBrains.Util
{
  public sealed class Key<T>
  {
    public Key(string name) { Name = name; }
    public string Name { get; }
    public override string ToString() => Name;
  }

  public interface IUserDataHolder
  {
    bool TryGetData<T>(Key<T> key, out T value);
    void PutData<T>(Key<T> key, T value);
  }

  public class UserDataHolder : IUserDataHolder
  {
    private readonly Dictionary<object, object> myData = new Dictionary<object, object>();

    public bool TryGetData<T>(Key<T> key, out T value)
    {
      var found = myData.TryGetValue(key, out var data);
      value = found ? (T) data : default;
      return found;
    }

    public void PutData<T>(Key<T> key, T value) => myData[key] = value;
  }

  public static class UserDataHolderEx
  {
    /// <summary>The value under the key, made by the factory the first time; callers that race must not mind.</summary>
    public static T GetOrCreateDataNoLock<T>(this IUserDataHolder holder, Key<T> key, Func<T> create)
    {
      if (holder.TryGetData(key, out var value)) return value;
      value = create();
      holder.PutData(key, value);
      return value;
    }
  }
}
