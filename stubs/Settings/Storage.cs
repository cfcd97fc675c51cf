// Stand-in for the storages of the platform's settings: values under their paths in memory, tell each change; mount
// points put a storage into a store's layers; the global storage (in memory), the personal storage of a solution (in
// memory), an XML file storage and a live settings file (both read from and saved to their file).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Linq;
using JetBrains.Application.Settings.Storage;
using JetBrains.Application.Settings.Storage.DefaultBody;
using JetBrains.Application.Settings.Implementation;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace JetBrains.Application.Settings.Storage
{
  /// <summary>A write of one value (or its removal) at an entry of a key instance.</summary>
  internal sealed class SettingsWrite
  {
    public SettingsWrite(SettingsEntry entry, object keyIndex, object entryIndex, bool removes, object value = null)
    {
      Entry = entry;
      KeyIndex = keyIndex;
      EntryIndex = entryIndex;
      Removes = removes;
      Value = value;
      Path = entry.Path(keyIndex, entryIndex);
    }

    public SettingsEntry Entry { get; }
    public object KeyIndex { get; }
    public object EntryIndex { get; }
    public bool Removes { get; }
    public object Value { get; }
    public string Path { get; }
  }

  /// <summary>Values under their paths; one made over a parent (a transaction's) reads through to it and keeps its
  /// writes until <see cref="Commit"/> writes them to the parent.</summary>
  public sealed class SettingsStorage
  {
    private static readonly object ourRemoved = new object();
    private readonly SortedDictionary<string, object> myValues = new SortedDictionary<string, object>(StringComparer.Ordinal);
    private readonly List<SettingsWrite> myPending = new List<SettingsWrite>();
    private readonly SettingsStorage myParent;

    public SettingsStorage(SettingsStorage parent = null) { myParent = parent; }

    public ISignal<SettingsStoreChangeArgs> Changed { get; } = new Signal<SettingsStoreChangeArgs>("SettingsStorage.Changed");

    internal bool TryGet(string path, out object value)
    {
      lock (myValues)
        if (myValues.TryGetValue(path, out value))
          return value != ourRemoved;
      value = null;
      return myParent != null && myParent.TryGet(path, out value);
    }

    /// <summary>The paths holding a value that start with the prefix.</summary>
    internal List<string> PathsUnder(string prefix)
    {
      var paths = myParent?.PathsUnder(prefix) ?? new List<string>();
      lock (myValues)
        foreach (var pair in myValues.Where(pair => pair.Key.StartsWith(prefix, StringComparison.Ordinal)))
        {
          paths.Remove(pair.Key);
          if (pair.Value != ourRemoved) paths.Add(pair.Key);
        }
      return paths;
    }

    /// <summary>The indices under which the indexed entry holds values here for the key instance.</summary>
    internal IEnumerable<object> Indices(SettingsIndexedEntry entry, object keyIndex)
    {
      var prefix = entry.Path(keyIndex, null) + "/@";
      return PathsUnder(prefix).Select(path => SettingsSchema.Unescape(path.Substring(prefix.Length), entry.IndexType));
    }

    /// <summary>Removals of every value that the entry holds here for the key instance.</summary>
    internal List<SettingsWrite> Removals(SettingsEntry entry, object keyIndex) =>
      entry is SettingsIndexedEntry indexed ? Indices(indexed, keyIndex).Select(index => new SettingsWrite(entry, keyIndex, index, true)).ToList()
      : TryGet(entry.Path(keyIndex, null), out _) ? new List<SettingsWrite> { new SettingsWrite(entry, keyIndex, null, true) } : new List<SettingsWrite>();

    /// <summary>Applies the writes and, when a value changed, tells which entries of which key instances did.</summary>
    internal void Write(IReadOnlyCollection<SettingsWrite> writes)
    {
      var instances = new Dictionary<(SettingsKey, object), SettingsStoreChangeArgs.SettingsKeyInstance>();
      foreach (var write in writes)
      {
        var found = TryGet(write.Path, out var old);
        if (write.Removes ? !found : found && Equals(old, write.Value)) continue;
        var id = (write.Entry.Key, write.KeyIndex);
        if (!instances.TryGetValue(id, out var instance))
          instances[id] = instance = new SettingsStoreChangeArgs.SettingsKeyInstance(write.Entry.Key, write.KeyIndex, Exists(write));
        lock (myValues)
          if (!write.Removes) myValues[write.Path] = write.Value;
          else if (myParent != null) myValues[write.Path] = ourRemoved;
          else myValues.Remove(write.Path);
        if (myParent != null) myPending.Add(write);
        instance.Entries.Add(new SettingsStoreChangeArgs.SettingsEntryInstance(write.Entry, write.EntryIndex));
      }
      if (instances.Count == 0) return;
      foreach (var instance in instances.Values) instance.ExistsAfter = PathsUnder(instance.Key.InstancePath(instance.Index)).Count > 0;
      Changed.Fire(new SettingsStoreChangeArgs(instances.Values.ToList()));
    }

    private bool Exists(SettingsWrite write) => PathsUnder(write.Entry.Key.InstancePath(write.KeyIndex)).Count > 0;

    /// <summary>Writes what was written here to the parent.</summary>
    internal void Commit()
    {
      var pending = myPending.ToList();
      myPending.Clear();
      lock (myValues) myValues.Clear();
      myParent.Write(pending);
    }

    internal void Load(string file)
    {
      if (!File.Exists(file)) return;
      lock (myValues)
        foreach (var element in XDocument.Load(file).Root?.Elements("Value") ?? Enumerable.Empty<XElement>())
          myValues[(string) element.Attribute("Path")] = element.Value;
    }

    internal void Save(string file)
    {
      Directory.CreateDirectory(Path.GetDirectoryName(file) ?? ".");
      // written beside and moved over the file, so that a reader never sees it half written
      var written = file + "." + Guid.NewGuid().ToString("N");
      lock (myValues)
        new XDocument(new XElement("Settings", myValues.Where(pair => pair.Value != null && pair.Value != ourRemoved)
          .Select(pair => new XElement("Value", new XAttribute("Path", pair.Key), SettingsSchema.ToText(pair.Value))))).Save(written);
      try
      {
        File.Replace(written, file, null);
      }
      catch (FileNotFoundException)
      {
        File.Move(written, file);
      }
    }
  }

  [Flags]
  public enum MountPointFlags
  {
    LocalOverridable = 1
  }

  public static class SettingsStorageMountPointPriorityClasses
  {
    public const double HierarchyStorage = 10;
  }

  /// <summary>A storage as a layer of the settings: a store reads the layers it is bound to by priority.</summary>
  public class SettingsStorageMountPoint : ISettingsStorageMountPoint
  {
    public SettingsStorageMountPoint(SettingsStorage storage, MountPath path, MountPointFlags flags, double priority)
    {
      Storage = storage;
      Priority = priority;
    }

    public SettingsStorage Storage { get; }
    public double Priority { get; }
    public MountPointMetadata Metadata { get; } = new MountPointMetadata();

    public sealed class MountPath
    {
      public static readonly MountPath Default = new MountPath();
    }

    /// <summary>What the settings dialog tells of a layer.</summary>
    public sealed class MountPointMetadata
    {
      private readonly Dictionary<object, object> myValues = new Dictionary<object, object>();

      public void Set<T>(Key<T> key, T value) => myValues[key] = value;
    }
  }

  [ShellComponent]
  public class SettingsStorageProvidersCollection { }
}

namespace JetBrains.Application.Settings.Storage.DefaultBody
{
  public interface IFileSettingsStorageBehavior { }

  [ShellComponent]
  public class FileSettingsStorageBehavior : IFileSettingsStorageBehavior { }
}

namespace JetBrains.Application.Settings.Storage.DefaultFileStorages
{
  /// <summary>The global layer of the settings, "this computer"; kept in memory.</summary>
  [ShellComponent]
  public class GlobalPerProductStorage
  {
    /// <summary>
    /// The storage lives only in memory, so its values are lost when the process ends in this stub,
    /// unlike the platform's global layer, which is read from and saved to a settings file.
    /// </summary>
    public SettingsStorageMountPoint MountPoint { get; } = new SettingsStorageMountPoint(new SettingsStorage(),
      SettingsStorageMountPoint.MountPath.Default, MountPointFlags.LocalOverridable, SettingsStorageMountPointPriorityClasses.HierarchyStorage);
  }
}

namespace JetBrains.Application.Settings.Storage.Persistence
{
  public static class SettingsStoreSerializationToXmlDiskFile
  {
    public enum SavingEmptyContent { SaveEmptyContent }
  }

  /// <summary>A storage read from an XML file, written back when asked and when its lifetime ends.</summary>
  public class XmlFileSettingsStorage
  {
    private readonly FileSystemPath myPath;

    public XmlFileSettingsStorage(Lifetime lifetime, string name, FileSystemPath path,
      SettingsStoreSerializationToXmlDiskFile.SavingEmptyContent savingEmptyContent, IThreading threading,
      IFileSettingsStorageBehavior behavior = null, InternKeyPathComponent internKeyPathComponent = null)
    {
      myPath = path;
      Storage.Load(path.FullPath);
      lifetime.OnTermination(SaveToDiskNow);
    }

    public SettingsStorage Storage { get; } = new SettingsStorage();

    public void SaveToDiskNow() => Storage.Save(myPath.FullPath);
  }
}

namespace JetBrains.Application.Settings.UserInterface
{
  public static class UserFriendlySettingsLayers
  {
    public static readonly Key<string> Origin = new Key<string>("Origin");
    public static readonly Key<bool> IsHiddenFromUserFriendlyLayers = new Key<bool>("IsHiddenFromUserFriendlyLayers");
  }
}

namespace JetBrains.Application.Settings.Implementation
{
  /// <summary>The mount points a store is bound to.</summary>
  public sealed class ImmutableContextBoundMountPoints
  {
    public ImmutableContextBoundMountPoints(IEnumerable<ISettingsStorageMountPoint> mountPoints) { MountPoints = mountPoints.ToList(); }

    public IReadOnlyList<ISettingsStorageMountPoint> MountPoints { get; }
  }

  [ShellComponent]
  public class InternKeyPathComponent { }

  /// <summary>A [DefaultSettings] component: puts its values into the default layer, below the global one.</summary>
  public abstract class HaveDefaultSettings
  {
    private readonly ISettingsSchema mySchema;

    protected HaveDefaultSettings(ISettingsSchema settingsSchema, ILogger logger) { mySchema = settingsSchema; }

    public abstract string Name { get; }
    public abstract void InitDefaultSettings(ISettingsStorageMountPoint mountPoint);

    protected void SetIndexedValue<TKeyClass, TEntryIndex, TEntryValue>(ISettingsStorageMountPoint mountPoint,
      Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> lambdaExpression, TEntryIndex index, TEntryValue value) =>
      mountPoint.Storage.Write(new[] { new SettingsWrite(mySchema.GetIndexedEntry(lambdaExpression), null, index, false, value) });
  }
}

namespace JetBrains.Application.Settings
{
  public interface ISettingsStorageMountPoint
  {
    SettingsStorage Storage { get; }
    double Priority { get; }
  }

  /// <summary>Marks a <see cref="HaveDefaultSettings"/> component giving defaults of the key.</summary>
  public class DefaultSettingsAttribute : ShellComponentAttribute
  {
    public DefaultSettingsAttribute(Type keyType) { }
  }

  public enum FlushingStrategy { Immediately }

  public interface ISettingsFactory
  {
    SettingsFileLive OpenLiveSettingsFile(FileSystemPath path, Lifetime lifetime, FlushingStrategy flushingStrategy);
  }

  [ShellComponent]
  public class SettingsFactory : ISettingsFactory
  {
    public SettingsFileLive OpenLiveSettingsFile(FileSystemPath path, Lifetime lifetime, FlushingStrategy flushingStrategy) =>
      new SettingsFileLive(path, lifetime, flushingStrategy);
  }

  /// <summary>A settings file of instances of indexed keys, read at opening and saved at each change (Immediately),
  /// at <see cref="Flush"/> and when its lifetime ends.</summary>
  public sealed class SettingsFileLive
  {
    private readonly FileSystemPath myPath;
    private readonly SettingsStorage myStorage = new SettingsStorage();
    private readonly ContextBoundSettingsStore myStore;

    internal SettingsFileLive(FileSystemPath path, Lifetime lifetime, FlushingStrategy flushingStrategy)
    {
      myPath = path;
      myStorage.Load(path.FullPath);
      myStore = new ContextBoundSettingsStore(null, new SettingsSchema(), () => new[] { myStorage });
      if (flushingStrategy == FlushingStrategy.Immediately) myStorage.Changed.Advise(lifetime, _ => Flush());
      lifetime.OnTermination(Flush);
    }

    public ISignal<SettingsStoreChangeArgs> Changed => myStorage.Changed;

    public IIndexedKey<TKeyClass> CreateIndexedKey<TKeyClass>(object index) =>
      new IndexedKey<TKeyClass>(myStore, index, () => IsIndexedKeyDefined<TKeyClass>(index));

    public IEnumerable<IIndexedKey<TKeyClass>> GetAllKeys<TKeyClass>()
    {
      var key = SettingsSchema.KeyOf(typeof(TKeyClass));
      var prefix = key.InstancePath(null) + "@";
      return myStorage.PathsUnder(prefix).Select(path => path.Substring(prefix.Length)).Select(rest => rest.Substring(0, rest.IndexOf('/')))
        .Distinct().Select(index => CreateIndexedKey<TKeyClass>(SettingsSchema.Unescape(index, key.IndexType))).ToList();
    }

    public bool IsIndexedKeyDefined<TKeyClass>(object index) =>
      myStorage.PathsUnder(SettingsSchema.KeyOf(typeof(TKeyClass)).InstancePath(index)).Count > 0;

    public void DeleteIndexedKey<TKeyClass>(object index) =>
      myStorage.Write(SettingsSchema.KeyOf(typeof(TKeyClass)).Entries.SelectMany(entry => myStorage.Removals(entry, index)).ToList());

    public void Flush() => myStorage.Save(myPath.FullPath);

    private sealed class IndexedKey<TKeyClass> : IIndexedKey<TKeyClass>
    {
      private readonly ContextBoundSettingsStore myStore;
      private readonly object myIndex;
      private readonly Func<bool> myIsDefined;

      public IndexedKey(ContextBoundSettingsStore store, object index, Func<bool> isDefined)
      {
        myStore = store;
        myIndex = index;
        myIsDefined = isDefined;
      }

      public TKeyClass GetEntry() => myStore.ReadKey<TKeyClass>(myIndex);

      public void SetEntry(TKeyClass value) => myStore.Write(SettingsSchema.KeyOf(typeof(TKeyClass)).Entries.OfType<SettingsScalarEntry>()
        .Select(entry => new SettingsWrite(entry, myIndex, null, false, entry.ValueOf(value))).ToList());

      /// <summary>The entry's value while the key is there: once the key is deleted, the property keeps its last value.</summary>
      public IProperty<TEntryValue> GetProperty<TEntryValue>(Expression<Func<TKeyClass, TEntryValue>> lambdaExpression, Lifetime lifetime)
      {
        var entry = SettingsSchema.EntryOf(lambdaExpression);
        var changed = new Signal<SettingsStoreChangeArgs>("IndexedKey.Changed");
        myStore.Changed.Advise(lifetime, args =>
        {
          if (myIsDefined()) changed.Fire(args);
        });
        return SettingsStoreEx.BindProperty(lifetime, changed, entry,
          () => (TEntryValue) myStore.Read(entry, myIndex, null, out _),
          value => myStore.Write(new[] { new SettingsWrite(entry, myIndex, null, false, value) }));
      }
    }
  }

  /// <summary>An instance of an indexed key in a settings file.</summary>
  public interface IIndexedKey<TKeyClass>
  {
    TKeyClass GetEntry();
    void SetEntry(TKeyClass value);
    IProperty<TEntryValue> GetProperty<TEntryValue>(Expression<Func<TKeyClass, TEntryValue>> lambdaExpression, Lifetime lifetime);
  }

  /// <summary>The instances of one indexed key that a change added, changed or removed.</summary>
  public sealed class IndexKeysChanges
  {
    internal IndexKeysChanges(IReadOnlyList<SettingsStoreChangeArgs.SettingsKeyInstance> instances)
    {
      Added = instances.Where(instance => !instance.ExistedBefore && instance.ExistsAfter).ToList();
      Changed = instances.Where(instance => instance.ExistedBefore && instance.ExistsAfter).ToList();
      Removed = instances.Where(instance => instance.ExistedBefore && !instance.ExistsAfter).ToList();
    }

    public IReadOnlyList<SettingsStoreChangeArgs.SettingsKeyInstance> Added { get; }
    public IReadOnlyList<SettingsStoreChangeArgs.SettingsKeyInstance> Changed { get; }
    public IReadOnlyList<SettingsStoreChangeArgs.SettingsKeyInstance> Removed { get; }

    public bool IsEmpty() => Added.Count + Changed.Count + Removed.Count == 0;
  }

  public static class ISettingsFactoryEx
  {
    public static IndexKeysChanges ExtractIndexKeysChanges<TKeyClass>(SettingsStoreChangeArgs args, SettingsFileLive file) =>
      new IndexKeysChanges(args.KeyInstances.Where(instance => instance.Key.KeyClass == typeof(TKeyClass) && instance.Index != null).ToList());
  }
}

namespace JetBrains.ProjectModel.Settings.Storages
{
  /// <summary>The solution's personal layer of the settings (the .DotSettings.user of the IDE); kept in memory.</summary>
  [SolutionComponent]
  public class SolutionSettingsStoragePersonal
  {
    /// <summary>
    /// The storage lives only in memory, so its values are lost with the process in this stub,
    /// unlike the platform's personal layer, which is read from and saved to the solution's
    /// .DotSettings.user file.
    /// </summary>
    public SettingsStorageMountPoint MountPoint { get; } = new SettingsStorageMountPoint(new SettingsStorage(),
      SettingsStorageMountPoint.MountPath.Default, MountPointFlags.LocalOverridable, SettingsStorageMountPointPriorityClasses.HierarchyStorage);
  }
}
