// Stand-in for the platform's persistent key-value database (JetBrains.Application.PersistentMap): named maps of bytes,
// read from one file of the database folder when it opens and written back there when its lifetime ends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.PersistentMap;
using JetBrains.Util.Storages;

namespace JetBrains.Application.PersistentMap
{
  public enum DbErrorDuringCreationAction
  {
    /// <summary>An existing database that can't be read, or is of another version, is deleted and made anew; by default that is an error.</summary>
    SingleChanceForOpenExistingDbAndCleanupOnFail = 1
  }

  public sealed class DbOpenParams
  {
    private DbOpenParams(FileSystemPath path) { Path = path; }

    public static DbOpenParams Create(FileSystemPath path, TaskHost taskHost) => new DbOpenParams(path);

    public FileSystemPath Path { get; }
    public bool AcquireMutex { get; private set; }
    public DbErrorDuringCreationAction ErrorAction { get; private set; }
    public string Version { get; private set; } = "";
    public string Subfolder { get; private set; } = "";

    public DbOpenParams WithMutexAcquire() { AcquireMutex = true; return this; }
    public DbOpenParams WithDbOpenError(DbErrorDuringCreationAction action) { ErrorAction = action; return this; }
    public DbOpenParams WithValidityChecks(string version) { Version = version; return this; }
    public DbOpenParams WithSubfolder(string subfolder) { Subfolder = subfolder; return this; }
  }

  [ShellComponent]
  public class DbDriverManager
  {
    public DbDriver GetDriver() => new DbDriver();
  }

  public class DbDriver
  {
    /// <summary>Opens the database in the folder "path.00" (the versioned folder named after the path), in its subfolder.</summary>
    public DbOpenResult OpenDb(Lifetime lifetime, DbOpenParams openParams) => new DbOpenResult(new KeyValueDb(lifetime, openParams));
  }

  public sealed class DbOpenResult
  {
    public DbOpenResult(IKeyValueDb db) { Db = db; }
    public IKeyValueDb Db { get; }
  }

  public interface IKeyValueDb
  {
    IPersistentSortedMap<TKey, TValue> GetMap<TKey, TValue>(string mapId, IUnsafeMarshaller<TKey> keyMarshaller, IUnsafeMarshaller<TValue> valueMarshaller, bool verifyTypes = true);
  }

  internal sealed class KeyValueDb : IKeyValueDb
  {
    private readonly FileStorage myStorage;

    public KeyValueDb(Lifetime lifetime, DbOpenParams openParams)
    {
      var folder = Path.Combine(openParams.Path.FullPath + ".00", openParams.Subfolder);
      Directory.CreateDirectory(folder);
      if (openParams.AcquireMutex)
        lifetime.OnTermination(new FileStream(Path.Combine(folder, "mutex"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));

      var file = Path.Combine(folder, "maps");
      try
      {
        myStorage = FileStorage.Open(file, openParams.Version);
      }
      catch (IOException) when (openParams.ErrorAction == DbErrorDuringCreationAction.SingleChanceForOpenExistingDbAndCleanupOnFail)
      {
        File.Delete(file);
        myStorage = FileStorage.Open(file, openParams.Version);
      }
      lifetime.OnTermination(myStorage.Save);
    }

    public IPersistentSortedMap<TKey, TValue> GetMap<TKey, TValue>(string mapId, IUnsafeMarshaller<TKey> keyMarshaller, IUnsafeMarshaller<TValue> valueMarshaller, bool verifyTypes = true) =>
      new PersistentSortedMap<TKey, TValue>(myStorage.GetMap(mapId), keyMarshaller, valueMarshaller);
  }
}

namespace JetBrains.Util.Storages
{
  /// <summary>The maps of a database in one file: its version, then each map's id and entries.</summary>
  public sealed class FileStorage
  {
    private readonly string myPath;
    private readonly string myVersion;
    private readonly Dictionary<string, SortedDictionary<byte[], byte[]>> myMaps = new Dictionary<string, SortedDictionary<byte[], byte[]>>();

    private FileStorage(string path, string version)
    {
      myPath = path;
      myVersion = version;
    }

    /// <exception cref="IOException">the file can't be read or is of another version</exception>
    public static FileStorage Open(string path, string version)
    {
      var storage = new FileStorage(path, version);
      if (!File.Exists(path)) return storage;
      using (var reader = new BinaryReader(File.OpenRead(path), Encoding.UTF8))
      {
        var fileVersion = reader.ReadString();
        if (fileVersion != version) throw new IOException($"{path} is of version {fileVersion}, {version} expected");
        for (var maps = reader.ReadInt32(); maps > 0; maps--)
        {
          var map = storage.GetMap(reader.ReadString());
          for (var entries = reader.ReadInt32(); entries > 0; entries--)
            map.Add(reader.ReadBytes(reader.ReadInt32()), reader.ReadBytes(reader.ReadInt32()));
        }
      }
      return storage;
    }

    public SortedDictionary<byte[], byte[]> GetMap(string id)
    {
      lock (myMaps)
        return myMaps.TryGetValue(id, out var map) ? map : myMaps[id] = new SortedDictionary<byte[], byte[]>(ByteOrder.Instance);
    }

    public void Save()
    {
      var temporary = myPath + ".new";
      using (var writer = new BinaryWriter(File.Create(temporary), Encoding.UTF8))
      {
        writer.Write(myVersion);
        lock (myMaps)
        {
          writer.Write(myMaps.Count);
          foreach (var map in myMaps)
            lock (map.Value)
            {
              writer.Write(map.Key);
              writer.Write(map.Value.Count);
              foreach (var entry in map.Value)
              {
                writer.Write(entry.Key.Length);
                writer.Write(entry.Key);
                writer.Write(entry.Value.Length);
                writer.Write(entry.Value);
              }
            }
        }
      }
      File.Delete(myPath);
      File.Move(temporary, myPath);
    }

    private sealed class ByteOrder : IComparer<byte[]>
    {
      public static readonly ByteOrder Instance = new ByteOrder();

      public int Compare(byte[] x, byte[] y)
      {
        for (var i = 0; i < x.Length && i < y.Length; i++)
          if (x[i] != y[i]) return x[i].CompareTo(y[i]);
        return x.Length.CompareTo(y.Length);
      }
    }
  }
}
