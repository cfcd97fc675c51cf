// Stand-in for the platform's observable collections and properties of JetBrains.DataFlow: a dictionary and a list that
// tell their handlers each item added or removed, and a property that tells each change of its value.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Collections.Viewable;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.DataFlow
{
  /// <summary>A signal without a value.</summary>
  public interface ISimpleSignal : Collections.Viewable.ISignal<JetBrains.Core.Unit>
  {
    void Fire();
  }

  public class SimpleSignal : Collections.Viewable.Signal<JetBrains.Core.Unit>, ISimpleSignal
  {
    public SimpleSignal(Lifetime lifetime, string id) { }

    public void Fire() => Fire(JetBrains.Core.Unit.Instance);
  }

  public sealed class AddRemoveEventArgs<T>
  {
    public AddRemoveEventArgs(AddRemove action, T value, bool isAcknowledging = false)
    {
      Action = action;
      Value = value;
      IsAcknowledging = isAcknowledging;
    }

    /// <summary>Whether the event only tells a new handler of an item that was there already.</summary>
    public bool IsAcknowledging { get; }

    public AddRemove Action { get; }
    public T Value { get; }
    public bool IsAdding => Action == Collections.Viewable.AddRemove.Add;
    public bool IsRemoving => Action == Collections.Viewable.AddRemove.Remove;
  }

  public interface IReadonlyCollectionEvents<T> : IEnumerable<T>
  {
    ISignal<AddRemoveEventArgs<T>> AddRemove { get; }
    int Count { get; }
  }

  public interface ICollectionEvents<T> : IReadonlyCollectionEvents<T>, ICollection<T>
  {
    new int Count { get; }
  }

  public interface IDictionaryEvents<TKey, TValue> : IDictionary<TKey, TValue>, IReadonlyCollectionEvents<KeyValuePair<TKey, TValue>>
  {
    new int Count { get; }
  }

  /// <summary>
  /// A collection whose changes are told to the handlers of AddRemove, after they are made; a handler advised is first
  /// told of each item there (acknowledging adds).
  /// </summary>
  public abstract class CollectionEvents<T, TCollection> : IReadonlyCollectionEvents<T> where TCollection : ICollection<T>, new()
  {
    protected readonly TCollection Items = new TCollection();

    protected CollectionEvents() { AddRemove = new AcknowledgingSignal(this); }

    protected CollectionEvents(TCollection items) : this() { Items = items; }

    public ISignal<AddRemoveEventArgs<T>> AddRemove { get; }

    private sealed class AcknowledgingSignal : Signal<AddRemoveEventArgs<T>>, ISignal<AddRemoveEventArgs<T>>
    {
      private readonly CollectionEvents<T, TCollection> myOwner;
      public AcknowledgingSignal(CollectionEvents<T, TCollection> owner) : base("AddRemove") { myOwner = owner; }

      void Collections.Viewable.ISource<AddRemoveEventArgs<T>>.Advise(Lifetime lifetime, Action<AddRemoveEventArgs<T>> handler)
      {
        // as the library's: nothing is told on a lifetime that has ended
        if (lifetime.IsNotAlive) return;
        foreach (var item in new List<T>(myOwner.Items))
          handler(new AddRemoveEventArgs<T>(Collections.Viewable.AddRemove.Add, item, true));
        Advise(lifetime, handler);
      }
    }

    /// <summary>Whether an exception of a handler is logged rather than thrown to the one who changed the collection.</summary>
    public bool SuppressItemErrors { get; set; }

    public int Count => Items.Count;
    public bool IsReadOnly => false;

    public void Add(T item)
    {
      Items.Add(item);
      Fire(Collections.Viewable.AddRemove.Add, item);
    }

    public bool Remove(T item)
    {
      if (!Items.Remove(item)) return false;
      Fire(Collections.Viewable.AddRemove.Remove, item);
      return true;
    }

    public void Clear()
    {
      foreach (var item in new List<T>(Items)) Remove(item);
    }

    public bool Contains(T item) => Items.Contains(item);
    public void CopyTo(T[] array, int arrayIndex) => Items.CopyTo(array, arrayIndex);
    public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    protected void Fire(AddRemove action, T item)
    {
      try
      {
        AddRemove.Fire(new AddRemoveEventArgs<T>(action, item));
      }
      catch (Exception e) when (SuppressItemErrors)
      {
        Logger.GetLogger(GetType()).Error(e);
      }
    }
  }

  public interface IReadonlyListEvents<T> : IReadonlyCollectionEvents<T> { }

  public interface IListEvents<T> : ICollectionEvents<T>, IReadonlyListEvents<T>, IList<T> { }

  /// <summary>A list events collection: an item put at an index is told as added, one taken from it as removed.</summary>
  public class ListEvents<T> : CollectionEvents<T, List<T>>, IListEvents<T>
  {
    public ListEvents(Lifetime lifetime, string id) { }

    public T this[int index]
    {
      get => Items[index];
      set
      {
        RemoveAt(index);
        Insert(index, value);
      }
    }

    public int IndexOf(T item) => Items.IndexOf(item);

    public void Insert(int index, T item)
    {
      Items.Insert(index, item);
      Fire(Collections.Viewable.AddRemove.Add, item);
    }

    public void RemoveAt(int index)
    {
      var item = Items[index];
      Items.RemoveAt(index);
      Fire(Collections.Viewable.AddRemove.Remove, item);
    }

    public void RemoveAll(Predicate<T> match)
    {
      for (var i = Items.Count - 1; i >= 0; i--)
        if (match(Items[i])) RemoveAt(i);
    }

    /// <summary>Adds the item, and removes it when the lifetime ends.</summary>
    public void Add(Lifetime lifetime, T item)
    {
      Add(item);
      lifetime.OnTermination(() => Remove(item));
    }

    public ListEvents<T> EnsureReadonly(StandardPreconditions.ReadonlyToken token) => this;
    public void Add(T item, StandardPreconditions.ReadonlyToken token) => Add(item);
    public bool Remove(T item, StandardPreconditions.ReadonlyToken token) => Remove(item);
  }

  /// <summary>Items that a handler views each for the lifetime the item stays.</summary>
  public interface IViewable<T>
  {
    void View(Lifetime lifetime, Action<Lifetime, T> handler);
  }

  public class CollectionEvents<T> : CollectionEvents<T, List<T>>, ICollectionEvents<T>, IViewable<T>
  {
    public CollectionEvents(Lifetime lifetime, string id) { }

    /// <param name="suppressItemErrors">whether an exception of a handler is logged rather than thrown</param>
    public CollectionEvents(Lifetime lifetime, string id, IEnumerable<T> items, bool suppressItemErrors = false)
    {
      Items.AddRange(items);
      SuppressItemErrors = suppressItemErrors;
    }

    /// <summary>Adds the item, and removes it when the lifetime ends.</summary>
    public void Add(Lifetime lifetime, T item)
    {
      Add(item);
      lifetime.OnTermination(() => Remove(item));
    }

    public void View(Lifetime lifetime, Action<Lifetime, T> handler) => this.ForEachItem(lifetime, handler);
  }


  public class DictionaryEvents<TKey, TValue> : CollectionEvents<KeyValuePair<TKey, TValue>, Dictionary<TKey, TValue>>, IDictionaryEvents<TKey, TValue>
  {
    public DictionaryEvents(Lifetime lifetime, string id) { }

    /// <summary>Keys compared as the dictionary given (empty) compares them.</summary>
    public DictionaryEvents(Lifetime lifetime, PropertyId<KeyValuePair<TKey, TValue>> id, Dictionary<TKey, TValue> items) : base(items) { }

    public ICollection<TKey> Keys => Items.Keys;
    public ICollection<TValue> Values => Items.Values;
    public bool ContainsKey(TKey key) => Items.ContainsKey(key);
    public bool TryGetValue(TKey key, out TValue value) => Items.TryGetValue(key, out value);
    public void Add(TKey key, TValue value) => Add(new KeyValuePair<TKey, TValue>(key, value));

    /// <summary>Adding a pair that is there already changes nothing and tells nothing.</summary>
    void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item)
    {
      if (!Items.TryGetValue(item.Key, out var value) || !EqualityComparer<TValue>.Default.Equals(value, item.Value)) Add(item);
    }
    public bool Remove(TKey key) => Items.TryGetValue(key, out var value) && Remove(new KeyValuePair<TKey, TValue>(key, value));

    /// <summary>Setting a key's value removes the pair it was in.</summary>
    public TValue this[TKey key]
    {
      get => Items[key];
      set
      {
        Remove(key);
        Add(key, value);
      }
    }
  }

  /// <summary>The name of a property or a collection of values of the type.</summary>
  public sealed class PropertyId<T>
  {
    public PropertyId(string name) { Name = name; }

    public string Name { get; }
  }

  public static class CollectionEventsEx
  {
    /// <summary>Removes the key's pair, if it is there.</summary>
    public static void RemoveIfExist<TKey, TValue>(this IDictionaryEvents<TKey, TValue> dictionary, TKey key, TValue value) => dictionary.Remove(key);

    public static void View<T>(this IReadonlyCollectionEvents<T> collection, Lifetime lifetime, Action<Lifetime, T> handler) => collection.ForEachItem(lifetime, handler);

    /// <summary>Calls the handler for each item there and each added later, with a lifetime that ends when the item is removed.</summary>
    public static void ForEachItem<T>(this IReadonlyCollectionEvents<T> collection, Lifetime lifetime, Action<Lifetime, T> handler)
    {
      var itemLifetimes = new Dictionary<T, LifetimeDefinition>();
      collection.AddRemove.Advise(lifetime, args =>
      {
        if (args.Action == AddRemove.Add)
          handler((itemLifetimes[args.Value] = Lifetime.Define(lifetime)).Lifetime, args.Value);
        else if (itemLifetimes.TryGetValue(args.Value, out var itemLifetime) && itemLifetimes.Remove(args.Value))
          itemLifetime.Terminate();
      });
    }

    /// <summary>Adds the item, and removes it when the lifetime ends.</summary>
    public static void Add<T>(this ICollectionEvents<T> collection, Lifetime lifetime, T item)
    {
      collection.Add(item);
      lifetime.OnTermination(() => collection.Remove(item));
    }

    /// <summary>Whether the collection is empty, kept up to date while the lifetime lasts.</summary>
    public static IProperty<bool> CreateIsEmpty<T>(this IReadonlyCollectionEvents<T> collection, Lifetime lifetime)
    {
      var isEmpty = new Property<bool>(lifetime, "IsEmpty", !collection.Any());
      collection.AddRemove.Advise(lifetime, _ => isEmpty.Value = !collection.Any());
      return isEmpty;
    }

    public static IProperty<bool> CreateIsNotEmpty<T>(this IReadonlyCollectionEvents<T> collection, Lifetime lifetime) =>
      PropertyBinding.CreateNot(collection.CreateIsEmpty(lifetime), lifetime);

    /// <summary>How many items the collection holds, kept up to date while the lifetime lasts.</summary>
    public static IProperty<int> CreateCount<T>(this IReadonlyCollectionEvents<T> collection, Lifetime lifetime)
    {
      var count = new Property<int>(lifetime, "Count");
      collection.AddRemove.Advise(lifetime, args => count.Value += args.Action == AddRemove.Add ? 1 : -1);
      return count;
    }

    /// <summary>As ForEachItem; the handler is called on the thread that changes the collection.</summary>
    public static void ForEachItemFreeThreaded<T>(this IReadonlyCollectionEvents<T> collection, Lifetime lifetime, Action<Lifetime, T> handler) =>
      collection.ForEachItem(lifetime, handler);

    /// <summary>Advises the handler; an exception it throws is logged.</summary>
    public static void AdviseHandleException<T>(this ISignal<T> signal, Lifetime lifetime, Action<T> handler) =>
      signal.Advise(lifetime, value => Logger.Catch(() => handler(value)));

    /// <summary>Keeps the target holding what the function makes of the source's items that pass the filter, while the
    /// lifetime lasts (the target is cleared when it ends).</summary>
    public static void FlowInto<TSource, TTarget>(this IReadonlyCollectionEvents<TSource> source, Lifetime lifetime, ICollectionEvents<TTarget> target,
      Func<TSource, TTarget> convert, Func<TSource, bool> filter)
    {
      target.Clear();
      source.ForEachItem(lifetime, (itemLifetime, item) =>
      {
        if (!filter(item)) return;
        var converted = convert(item);
        target.Add(converted);
        itemLifetime.OnTermination(() => target.Remove(converted));
      });
    }

    /// <summary>Keeps the target holding the source's items while the lifetime lasts (it is cleared when it ends).</summary>
    public static void BridgeInto<T>(this IReadonlyCollectionEvents<T> source, Lifetime lifetime, ICollectionEvents<T> target) =>
      source.FlowInto(lifetime, target, item => item, item => true);

    public static void Advise_Add<T>(this ISignal<AddRemoveEventArgs<T>> signal, Lifetime lifetime, Action<AddRemoveEventArgs<T>> handler) =>
      signal.Advise(lifetime, args =>
      {
        if (args.Action == AddRemove.Add) handler(args);
      });

    public static void Advise_Remove<T>(this ISignal<AddRemoveEventArgs<T>> signal, Lifetime lifetime, Action<AddRemoveEventArgs<T>> handler) =>
      signal.Advise(lifetime, args =>
      {
        if (args.Action == AddRemove.Remove) handler(args);
      });
  }

  public sealed class PropertyChangedEventArgs<T>
  {
    public PropertyChangedEventArgs(T old, T @new)
    {
      Old = old;
      New = @new;
    }

    public T Old { get; }
    public T New { get; }
    public bool HasNew => true;
    /// <summary>Whether the event only tells a new handler the value there already: never here, a handler hears changes only.</summary>
    public bool IsAcknowledging => false;
  }

  public interface IProperty<T>
  {
    string Id { get; }
    T Value { get; set; }
    ISignal<PropertyChangedEventArgs<T>> Change { get; }
  }

  public class Property<T> : IProperty<T>
  {
    private T myValue;

    public Property(Lifetime lifetime, string id) { Id = id; }
    public Property(Lifetime lifetime, string id, T value) : this(id, value) { }
    public Property(string id, T value)
    {
      Id = id;
      myValue = value;
    }

    public string Id { get; }

    public Property<T> EnsureReadonly(StandardPreconditions.ReadonlyToken token) => this;
    public void SetValue(T value) => Value = value;
    public void SetValue(T value, StandardPreconditions.ReadonlyToken token) => Value = value;

    public ISignal<PropertyChangedEventArgs<T>> Change { get; } = new Signal<PropertyChangedEventArgs<T>>("Change");

    public T Value
    {
      get => myValue;
      set
      {
        if (EqualityComparer<T>.Default.Equals(myValue, value)) return;
        var old = myValue;
        myValue = value;
        Change.Fire(new PropertyChangedEventArgs<T>(old, value));
      }
    }
  }

  public static class SignalEx
  {
    /// <summary>Fires into the target what the function makes of each value the source fires.</summary>
    public static void FlowInto<TSource, TTarget>(this ISignal<TSource> source, Lifetime lifetime, ISignal<TTarget> target, Func<TSource, TTarget> convert) =>
      source.Advise(lifetime, value => target.Fire(convert(value)));
  }
}
