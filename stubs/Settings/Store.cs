// Stand-in for the platform's settings store (JetBrains.Application.Settings): a store bound to a context range reads
// each value from the first layer that holds it (the solution's personal layer, the global one, the defaults that
// [DefaultSettings] components give, then the entry's own default) and writes to the first; a live binding tells each
// change. Transactions keep their writes over the store until committed; [MigrateSettings] components move old keys'
// values of a storage when the storage is first bound.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings.Implementation;
using JetBrains.Application.Settings.Storage;
using JetBrains.Application.Settings.Storage.DefaultFileStorages;
using JetBrains.Application.Settings.Upgrade;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel.DataContext;
using JetBrains.ProjectModel.Settings.Storages;

namespace JetBrains.Application.Settings
{
  /// <summary>Which layers a binding reads: from the solution of a data context (if it has one) up to the global layer.</summary>
  public sealed class ContextRange
  {
    private ContextRange(IDataContext from, bool toApplicationWide)
    {
      From = from;
      ToApplicationWide = toApplicationWide;
    }

    public IDataContext From { get; }
    internal bool ToApplicationWide { get; }

    public static ContextRange ApplicationWide { get; } = new ContextRange(null, true);
    public static ContextRange Smart(IDataContext context) => new ContextRange(context, true);
    public static ContextRange Custom(IDataContext from, IDataContext to) => new ContextRange(from, to.GetData(ProjectModelDataConstants.SOLUTION) == null);
  }

  public interface ISettingsOptimization { }

  [ShellComponent]
  public sealed class SettingsOptimization : ISettingsOptimization
  {
    public static ISettingsOptimization OptimizeDefault { get; } = new SettingsOptimization();
  }

  public interface ISettingsStore
  {
    ISettingsSchema Schema { get; }
    IContextBoundSettingsStoreLive BindToContextLive(Lifetime lifetime, ContextRange contextRange);
    IContextBoundSettingsStore BindToContextTransient(ContextRange contextRange);
    IContextBoundSettingsStoreLive BindToMountPoints(Lifetime lifetime, IProperty<ImmutableContextBoundMountPoints> mountPoints);
    IContextBoundSettingsStore BindToMountPoints(IEnumerable<ISettingsStorageMountPoint> mountPoints);
  }

  public interface ISettingsStoreInTransaction : ISettingsStore
  {
    void CommitTransaction();
  }

  public interface IContextBoundSettingsStore
  {
    /// <summary>The store this is bound to (null for a settings file).</summary>
    ISettingsStore SettingsStore { get; }
    ISettingsSchema Schema { get; }
    TEntryValue GetValue<TKeyClass, TEntryValue>(Expression<Func<TKeyClass, TEntryValue>> lambdaExpression);
    object GetValue(SettingsScalarEntry entry);
    void SetValue<TKeyClass, TEntryValue>(Expression<Func<TKeyClass, TEntryValue>> lambdaExpression, TEntryValue value);
    void ResetValue<TKeyClass, TEntryValue>(Expression<Func<TKeyClass, TEntryValue>> lambdaExpression);
    TEntryValue GetIndexedValue<TKeyClass, TEntryIndex, TEntryValue>(Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> lambdaExpression,
      TEntryIndex index, IDictionary<SettingsKey, object> keyIndices, TEntryValue defaultValue);
    void SetIndexedValue<TKeyClass, TEntryIndex, TEntryValue>(Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> lambdaExpression,
      TEntryIndex index, TEntryValue value);
    void RemoveIndexedValue<TKeyClass, TEntryIndex, TEntryValue>(Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> lambdaExpression,
      TEntryIndex index);
    /// <summary>Index to value, by index.</summary>
    IDictionary<object, object> EnumIndexedValues(SettingsIndexedEntry entry);
    /// <summary>The values, by index.</summary>
    IEnumerable<TEntryValue> EnumIndexedValues<TKeyClass, TEntryIndex, TEntryValue>(
      Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> lambdaExpression);
    /// <summary>An object of the key class holding the entries' values; its indexed entries read the store.</summary>
    TKeyClass GetKey<TKeyClass>(ISettingsOptimization optimization);
  }

  public interface IContextBoundSettingsStoreLive : IContextBoundSettingsStore
  {
    ISignal<SettingsStoreChangeArgs> Changed { get; }
    /// <summary>A property holding the entry's value: it follows the store, and a value set on it is written to the store.</summary>
    IProperty<TEntryValue> GetValueProperty<TKeyClass, TEntryValue>(Lifetime lifetime, Expression<Func<TKeyClass, TEntryValue>> lambdaExpression);
  }

  public interface IContextBoundSettingsStoreImplementation : IContextBoundSettingsStore { }

  /// <summary>What a write changed: the entries, by the key instances (an indexed key's instance by its index) they belong to.</summary>
  public sealed class SettingsStoreChangeArgs
  {
    internal SettingsStoreChangeArgs(IReadOnlyList<SettingsKeyInstance> keyInstances)
    {
      KeyInstances = keyInstances;
      ChangedEntries = new HashSet<SettingsEntry>(keyInstances.SelectMany(instance => instance.Entries).Select(entry => entry.SettingsEntry));
    }

    public ICollection<SettingsEntry> ChangedEntries { get; }
    public IReadOnlyList<SettingsKeyInstance> KeyInstances { get; }

    public sealed class SettingsKeyInstance
    {
      internal SettingsKeyInstance(SettingsKey key, object index, bool existedBefore)
      {
        Key = key;
        Index = index;
        ExistedBefore = existedBefore;
      }

      public SettingsKey Key { get; }
      public object Index { get; }
      public List<SettingsEntryInstance> Entries { get; } = new List<SettingsEntryInstance>();
      internal bool ExistedBefore { get; }
      internal bool ExistsAfter { get; set; }

      public object TryGetIndexValue() => Index;
    }

    public sealed class SettingsEntryInstance
    {
      internal SettingsEntryInstance(SettingsEntry entry, object index)
      {
        SettingsEntry = entry;
        Index = index;
      }

      public SettingsEntry SettingsEntry { get; }
      public object Index { get; }
    }
  }

  public static class SettingsStoreEx
  {
    public static IProperty<TEntryValue> GetValueProperty<TKeyClass, TEntryValue>(this IContextBoundSettingsStoreLive store, Lifetime lifetime,
      Expression<Func<TKeyClass, TEntryValue>> lambdaExpression) => store.GetValueProperty(lifetime, lambdaExpression);

    public static void AdviseChange(this IContextBoundSettingsStoreLive store, Lifetime lifetime, SettingsEntry entry, Action handler) =>
      store.Changed.Advise(lifetime, args =>
      {
        if (args.ChangedEntries.Contains(entry)) handler();
      });

    internal static IProperty<T> BindProperty<T>(Lifetime lifetime, ISignal<SettingsStoreChangeArgs> changed, SettingsEntry entry, Func<T> read, Action<T> write)
    {
      var property = new Property<T>(lifetime, entry.LocalName) { Value = read() };
      changed.Advise(lifetime, args =>
      {
        if (args.ChangedEntries.Contains(entry)) property.Value = read();
      });
      property.Change.Advise(lifetime, change =>
      {
        if (!Equals(read(), change.New)) write(change.New);
      });
      return property;
    }
  }

  public static class ContextBoundSettingStoreEx
  {
    /// <summary>Removes every index of the entry from the layer the store writes to.</summary>
    public static void ResetIndexedValues<TKeyClass, TEntryIndex, TEntryValue>(this IContextBoundSettingsStore store,
      Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> lambdaExpression) =>
      ((ContextBoundSettingsStore) store).ResetIndexed(store.Schema.GetIndexedEntry(lambdaExpression));
  }

  /// <summary>A store bound to its layers, the first of which takes the writes.</summary>
  internal sealed class ContextBoundSettingsStore : IContextBoundSettingsStoreLive, IContextBoundSettingsStoreImplementation
  {
    private readonly Func<IReadOnlyList<SettingsStorage>> myLayers;

    public ContextBoundSettingsStore(ISettingsStore store, ISettingsSchema schema, Func<IReadOnlyList<SettingsStorage>> layers)
    {
      SettingsStore = store;
      Schema = schema;
      myLayers = layers;
      Changed = new LayersSignal(layers);
    }

    public ISettingsStore SettingsStore { get; }
    public ISettingsSchema Schema { get; }
    public ISignal<SettingsStoreChangeArgs> Changed { get; }

    internal object Read(SettingsEntry entry, object keyIndex, object entryIndex, out bool found)
    {
      var path = entry.Path(keyIndex, entryIndex);
      foreach (var layer in myLayers())
        if (layer.TryGet(path, out var value))
        {
          found = true;
          return SettingsSchema.Convert(value, entry.ValueType);
        }
      found = false;
      return entry is SettingsScalarEntry scalar ? scalar.DefaultValue : SettingsSchema.Convert(null, entry.ValueType);
    }

    internal IDictionary<object, object> ReadIndexed(SettingsIndexedEntry entry, object keyIndex) =>
      myLayers().SelectMany(layer => layer.Indices(entry, keyIndex)).Distinct().OrderBy(index => index)
        .ToDictionary(index => index, index => Read(entry, keyIndex, index, out _));

    internal TKeyClass ReadKey<TKeyClass>(object keyIndex) =>
      (TKeyClass) SettingsSchema.KeyOf(typeof(TKeyClass)).CreateInstance(entry => entry is SettingsIndexedEntry indexed
        ? Activator.CreateInstance(typeof(IndexedEntry<,>).MakeGenericType(indexed.IndexType, indexed.ValueType), this, indexed, keyIndex)
        : Read(entry, keyIndex, null, out _));

    internal void Write(IReadOnlyCollection<SettingsWrite> writes) => myLayers()[0].Write(writes);

    internal void ResetIndexed(SettingsIndexedEntry entry)
    {
      var layer = myLayers()[0];
      layer.Write(layer.Removals(entry, null));
    }

    private void Write(SettingsEntry entry, object index, bool removes, object value = null) =>
      Write(new[] { new SettingsWrite(entry, null, index, removes, value) });

    public TEntryValue GetValue<TKeyClass, TEntryValue>(Expression<Func<TKeyClass, TEntryValue>> lambdaExpression) =>
      (TEntryValue) Read(SettingsSchema.EntryOf(lambdaExpression), null, null, out _);

    public object GetValue(SettingsScalarEntry entry) => Read(entry, null, null, out _);

    public void SetValue<TKeyClass, TEntryValue>(Expression<Func<TKeyClass, TEntryValue>> lambdaExpression, TEntryValue value) =>
      Write(SettingsSchema.EntryOf(lambdaExpression), null, false, value);

    public void ResetValue<TKeyClass, TEntryValue>(Expression<Func<TKeyClass, TEntryValue>> lambdaExpression) =>
      Write(SettingsSchema.EntryOf(lambdaExpression), null, true);

    public TEntryValue GetIndexedValue<TKeyClass, TEntryIndex, TEntryValue>(Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> lambdaExpression,
      TEntryIndex index, IDictionary<SettingsKey, object> keyIndices, TEntryValue defaultValue)
    {
      var entry = SettingsSchema.EntryOf(lambdaExpression);
      object keyIndex = null;
      keyIndices?.TryGetValue(entry.Key, out keyIndex);
      var value = Read(entry, keyIndex, index, out var found);
      return found ? (TEntryValue) value : defaultValue;
    }

    public void SetIndexedValue<TKeyClass, TEntryIndex, TEntryValue>(Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> lambdaExpression,
      TEntryIndex index, TEntryValue value) => Write(SettingsSchema.EntryOf(lambdaExpression), index, false, value);

    public void RemoveIndexedValue<TKeyClass, TEntryIndex, TEntryValue>(Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> lambdaExpression,
      TEntryIndex index) => Write(SettingsSchema.EntryOf(lambdaExpression), index, true);

    public IDictionary<object, object> EnumIndexedValues(SettingsIndexedEntry entry) => ReadIndexed(entry, null);

    public IEnumerable<TEntryValue> EnumIndexedValues<TKeyClass, TEntryIndex, TEntryValue>(
      Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> lambdaExpression) =>
      ReadIndexed((SettingsIndexedEntry) SettingsSchema.EntryOf(lambdaExpression), null).Values.Cast<TEntryValue>().ToList();

    public TKeyClass GetKey<TKeyClass>(ISettingsOptimization optimization) => ReadKey<TKeyClass>(null);

    public IProperty<TEntryValue> GetValueProperty<TKeyClass, TEntryValue>(Lifetime lifetime, Expression<Func<TKeyClass, TEntryValue>> lambdaExpression) =>
      SettingsStoreEx.BindProperty(lifetime, Changed, SettingsSchema.EntryOf(lambdaExpression), () => GetValue(lambdaExpression),
        value => SetValue(lambdaExpression, value));

    /// <summary>Tells the changes of every layer.</summary>
    private sealed class LayersSignal : ISignal<SettingsStoreChangeArgs>
    {
      private readonly Func<IReadOnlyList<SettingsStorage>> myLayers;

      public LayersSignal(Func<IReadOnlyList<SettingsStorage>> layers) { myLayers = layers; }

      public void Advise(Lifetime lifetime, Action<SettingsStoreChangeArgs> handler)
      {
        foreach (var layer in myLayers()) layer.Changed.Advise(lifetime, handler);
      }

      public void Fire(SettingsStoreChangeArgs value) => myLayers()[0].Changed.Fire(value);
    }

    private sealed class IndexedEntry<TEntryIndex, TEntryValue> : IIndexedEntry<TEntryIndex, TEntryValue>
    {
      private readonly ContextBoundSettingsStore myStore;
      private readonly SettingsIndexedEntry myEntry;
      private readonly object myKeyIndex;

      public IndexedEntry(ContextBoundSettingsStore store, SettingsIndexedEntry entry, object keyIndex)
      {
        myStore = store;
        myEntry = entry;
        myKeyIndex = keyIndex;
      }

      public TEntryValue Get(TEntryIndex index, TEntryValue defaultValue) => TryGet(index, out var value) ? value : defaultValue;

      public bool TryGet(TEntryIndex index, out TEntryValue value)
      {
        value = (TEntryValue) myStore.Read(myEntry, myKeyIndex, index, out var found);
        return found;
      }

      public bool ContainsIndex(TEntryIndex index) => TryGet(index, out _);

      public IDictionary<TEntryIndex, TEntryValue> EnumIndexedValues() =>
        myStore.ReadIndexed(myEntry, myKeyIndex).ToDictionary(pair => (TEntryIndex) pair.Key, pair => (TEntryValue) pair.Value);
    }
  }
}

namespace JetBrains.Application.Settings.Extentions
{
  public static class SettingsStoreExtentions
  {
    /// <summary>A store whose writes stay its own until <see cref="ISettingsStoreInTransaction.CommitTransaction"/>.</summary>
    public static ISettingsStoreInTransaction CreateNestedTransaction(this ISettingsStore store, Lifetime lifetime, string name) =>
      ((Store.SettingsStore) store).CreateTransaction();
  }
}

namespace JetBrains.Application.Settings.Upgrade
{
  /// <summary>Marks an <see cref="IMigrateSettings"/> component.</summary>
  public class MigrateSettingsAttribute : ShellComponentAttribute { }

  /// <summary>Moves the values of old keys and entries to new ones; the old values are removed after.</summary>
  public interface IMigrateSettings
  {
    IEnumerable<SettingsEntry> GetEntriesToMigrate(ISettingsSchema schema);
    IEnumerable<SettingsKey> GetKeysToMigrate(ISettingsSchema schema);
    void Migrate(IContextBoundSettingsStoreImplementation store);
  }
}

namespace JetBrains.Application.Settings.Store
{
  [ShellComponent]
  public class SettingsStore : ISettingsStore
  {
    private readonly SettingsStore myParent;
    private readonly SettingsStorage myGlobal;
    private readonly SettingsStorage myDefaults;
    private readonly IReadOnlyList<IMigrateSettings> myMigrations;
    private readonly HashSet<SettingsStorage> myMigrated = new HashSet<SettingsStorage>();
    private readonly Dictionary<SettingsStorage, SettingsStorage> myOverlays = new Dictionary<SettingsStorage, SettingsStorage>();

    public SettingsStore(ISettingsSchema schema, GlobalPerProductStorage globalStorage, IEnumerable<HaveDefaultSettings> defaultSettings,
      IEnumerable<IMigrateSettings> migrations)
    {
      Schema = schema;
      myGlobal = globalStorage.MountPoint.Storage;
      myDefaults = new SettingsStorage();
      var defaults = new SettingsStorageMountPoint(myDefaults, SettingsStorageMountPoint.MountPath.Default, MountPointFlags.LocalOverridable, 0);
      foreach (var settings in defaultSettings) settings.InitDefaultSettings(defaults);
      myMigrations = migrations.ToList();
    }

    private SettingsStore(SettingsStore parent)
    {
      myParent = parent;
      Schema = parent.Schema;
      myGlobal = parent.myGlobal;
      myDefaults = parent.myDefaults;
    }

    public ISettingsSchema Schema { get; }

    public IContextBoundSettingsStoreLive BindToContextLive(Lifetime lifetime, ContextRange contextRange) => Bind(() => Layers(contextRange));

    public IContextBoundSettingsStore BindToContextTransient(ContextRange contextRange) => Bind(() => Layers(contextRange));

    public IContextBoundSettingsStoreLive BindToMountPoints(Lifetime lifetime, IProperty<ImmutableContextBoundMountPoints> mountPoints) =>
      Bind(() => ByPriority(mountPoints.Value.MountPoints));

    public IContextBoundSettingsStore BindToMountPoints(IEnumerable<ISettingsStorageMountPoint> mountPoints)
    {
      var list = mountPoints.ToList();
      return Bind(() => ByPriority(list));
    }

    internal ISettingsStoreInTransaction CreateTransaction() => new Transaction(this);

    private ContextBoundSettingsStore Bind(Func<IEnumerable<SettingsStorage>> layers) =>
      new ContextBoundSettingsStore(this, Schema, () => layers().Select(Over).ToList());

    private static IEnumerable<SettingsStorage> ByPriority(IEnumerable<ISettingsStorageMountPoint> mountPoints) =>
      mountPoints.OrderByDescending(mountPoint => mountPoint.Priority).Select(mountPoint => mountPoint.Storage);

    /// <summary>
    /// Only the personal, global and default layers are read here. The platform's store also reads
    /// the solution's shared layers, which this stub does not have.
    /// </summary>
    private IEnumerable<SettingsStorage> Layers(ContextRange contextRange)
    {
      var solution = contextRange.From?.GetData(ProjectModelDataConstants.SOLUTION);
      if (solution != null) yield return solution.GetComponent<SolutionSettingsStoragePersonal>().MountPoint.Storage;
      if (solution != null && !contextRange.ToApplicationWide) yield break;
      yield return myGlobal;
      yield return myDefaults;
    }

    /// <summary>The storage as this store uses it: migrated; in a transaction, the transaction's storage over it.</summary>
    private SettingsStorage Over(SettingsStorage storage)
    {
      if (myParent == null)
      {
        Migrate(storage);
        return storage;
      }
      lock (myOverlays)
      {
        if (!myOverlays.TryGetValue(storage, out var overlay)) myOverlays[storage] = overlay = new SettingsStorage(myParent.Over(storage));
        return overlay;
      }
    }

    private void Migrate(SettingsStorage storage)
    {
      lock (myMigrated)
        if (!myMigrated.Add(storage))
          return;
      foreach (var migration in myMigrations)
      {
        var old = migration.GetKeysToMigrate(Schema).SelectMany(key => key.Entries).Concat(migration.GetEntriesToMigrate(Schema))
          .SelectMany(entry => storage.Removals(entry, null)).ToList();
        if (old.Count == 0) continue;
        migration.Migrate(new ContextBoundSettingsStore(this, Schema, () => new[] { storage }));
        storage.Write(old);
      }
    }

    private sealed class Transaction : SettingsStore, ISettingsStoreInTransaction
    {
      public Transaction(SettingsStore parent) : base(parent) { }

      public void CommitTransaction()
      {
        List<SettingsStorage> overlays;
        lock (myOverlays) overlays = myOverlays.Values.ToList();
        foreach (var overlay in overlays) overlay.Commit();
      }
    }
  }
}

namespace JetBrains.Application.UI.Components
{
  using JetBrains.Application.Settings;

  public interface IUIApplication
  {
    ISettingsStore Settings { get; }
  }

  [ShellComponent]
  public class UIApplication : IUIApplication
  {
    public UIApplication(ISettingsStore settings) { Settings = settings; }

    public ISettingsStore Settings { get; }
  }
}
