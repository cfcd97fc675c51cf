// Stand-in for the JetBrains.Util data structures the parts call: a list addressed by the index Add gives, a small
// list that lives on the stack, a hash map, and user data held under typed keys.
using System;
using System.Collections.Generic;

namespace JetBrains.Util.DataStructures
{
  public class ChunkList<T> : IList<T>
  {
    private T[] myItems;

    public ChunkList(int capacity) { myItems = new T[Math.Max(capacity, 1)]; }
    public ChunkList(bool autoTrim) : this(4) { }

    /// <returns>the index of the item</returns>
    public int Add(T item)
    {
      if (Count == myItems.Length) Array.Resize(ref myItems, Count * 2);
      myItems[Count] = item;
      return Count++;
    }

    public T this[int index]
    {
      get => GetByRef(index);
      set => GetByRef(index) = value;
    }

    public int Count { get; private set; }

    public ref T GetByRef(int index)
    {
      if ((uint) index >= (uint) Count) throw new ArgumentOutOfRangeException(nameof(index));
      return ref myItems[index];
    }

    public bool IsReadOnly => false;
    void ICollection<T>.Add(T item) => Add(item);
    public void Clear() => Count = 0;
    public bool Contains(T item) => IndexOf(item) >= 0;
    public void CopyTo(T[] array, int arrayIndex) => Array.Copy(myItems, 0, array, arrayIndex, Count);
    public int IndexOf(T item) => Array.IndexOf(myItems, item, 0, Count);

    public void Insert(int index, T item)
    {
      Add(item);
      Array.Copy(myItems, index, myItems, index + 1, Count - 1 - index);
      myItems[index] = item;
    }

    public void RemoveAt(int index)
    {
      Array.Copy(myItems, index + 1, myItems, index, Count - 1 - index);
      Count--;
    }

    public bool Remove(T item)
    {
      var index = IndexOf(item);
      if (index >= 0) RemoveAt(index);
      return index >= 0;
    }

    public IEnumerator<T> GetEnumerator()
    {
      for (var i = 0; i < Count; i++) yield return myItems[i];
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
  }

  /// <summary>An array of a fixed length, kept in chunks; here one array.</summary>
  public class ChunkArray<T> : IEnumerable<T>
  {
    private T[] myItems;

    public ChunkArray(int length) { myItems = new T[length]; }

    public int Length => myItems.Length;
    public int Count => myItems.Length;

    public T this[int index]
    {
      get => myItems[index];
      set => myItems[index] = value;
    }

    public ref T GetByRef(int index) => ref myItems[index];

    public void Fill(T value)
    {
      for (var i = 0; i < myItems.Length; i++) myItems[i] = value;
    }

    public static void Resize(ref ChunkArray<T> array, int length) => Array.Resize(ref array.myItems, length);

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>) myItems).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public static class PrimeFinder
  {
    /// <summary>The least prime not below the number.</summary>
    public static int NextPrime(int number)
    {
      for (var candidate = Math.Max(number, 2);; candidate++)
      {
        var prime = true;
        for (var divisor = 2; prime && (long) divisor * divisor <= candidate; divisor++) prime = candidate % divisor != 0;
        if (prime) return candidate;
      }
    }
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

  /// <summary>Pairs looked up from either side.</summary>
  public class BidirectionalMapOnDictionary<TLeft, TRight> : IEnumerable<KeyValuePair<TLeft, TRight>>
  {
    private readonly Dictionary<TLeft, TRight> myRightByLeft = new Dictionary<TLeft, TRight>();
    private readonly Dictionary<TRight, TLeft> myLeftByRight = new Dictionary<TRight, TLeft>();

    public void Add(TLeft left, TRight right)
    {
      myRightByLeft.Add(left, right);
      myLeftByRight.Add(right, left);
    }

    public TRight GetRightByLeft(TLeft left) => myRightByLeft[left];
    public bool TryGetLeftByRight(TRight right, out TLeft left) => myLeftByRight.TryGetValue(right, out left);

    public IEnumerator<KeyValuePair<TLeft, TRight>> GetEnumerator() => myRightByLeft.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
  }
}

namespace JetBrains.Util
{
  public static class ExceptionDataEx
  {
    /// <summary>Adds the text to what the exception's report holds.</summary>
    public static void AddSimpleData(this Exception exception, string key, string value) => exception.Data[key] = value;
  }

  public static class Sizeof
  {
    public static int Type<T>() where T : struct => System.Runtime.CompilerServices.Unsafe.SizeOf<T>();
  }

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

  /// <summary>The user data of something that holds none of its own (a highlighter's).</summary>
  public class UserDataWrapper : UserDataHolder { }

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

namespace JetBrains
{
  using System.Collections.Generic;

  /// <summary>The key's value, or the default value given if the key is not there. The callers reach it in the namespace
  /// that holds theirs (or that they import), whether they import JetBrains.Util, JetBrains.Util.DataStructures or both.</summary>
  public static class DictionaryDefaultEx
  {
    public static TValue GetValueSafe<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue) =>
      dictionary.TryGetValue(key, out var value) ? value : defaultValue;
  }
}
