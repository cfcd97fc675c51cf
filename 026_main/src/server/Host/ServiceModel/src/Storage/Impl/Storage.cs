/*
 * Opens the plugin's key-value database, under a mutex, in a Db subfolder of the DPA directory in
 * the solution cache folder, and checks it against StorageVersion. Storage is also the root
 * storage scope, whose map ids are used as given. For each build configuration it records the
 * configuration's identity and name, then returns a StorageScope that adds a prefix to every map
 * id. This keeps each configuration's maps apart from the root maps and from each other.
 */
using System;
using DPA.Plugin.Model;
using JetBrains.Annotations;
using JetBrains.Application.PersistentMap;
using JetBrains.Application.Threading;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel.Caches;
using JetBrains.Util;
using JetBrains.Util.Logging;
using JetBrains.Util.PersistentMap;
      

namespace DPA.Plugin.Dal.Storage.Impl
{
  [UsedImplicitly]
  public class Storage : IStorage, IStorageScope
  {
    /// <summary>
    /// This value is passed to the database's validity checks on open, so changing it changes the
    /// version an existing database is checked against.
    /// </summary>
    public const string StorageVersion = "3:net203";

    private static readonly ILogger ourLog = Logger.GetLogger<StorageLocation>();

    private readonly IKeyValueDb myDb;
    private readonly OptimizedPersistentSortedMap<string, string> myBuildConfigurations;

    public Storage(Lifetime lifetime, [NotNull] IStorageLocation storageLocation, [NotNull] DbDriverManager driverManager, [NotNull] IShellLocks taskHost)
    {
      if (storageLocation == null) throw new ArgumentNullException(nameof(storageLocation));

      ourLog.Info("Open DPA db at {0}", storageLocation.Directory);

      var res = driverManager.GetDriver()
        .OpenDb(lifetime,
          DbOpenParams
            .Create(storageLocation.Directory, taskHost.Tasks)
            .WithMutexAcquire()
            .WithDbOpenError(DbErrorDuringCreationAction.SingleChanceForOpenExistingDbAndCleanupOnFail)
            .WithValidityChecks(StorageVersion)
            .WithSubfolder(@"Db")
        );

      lifetime.OnTermination(() => { ourLog.Info("DPA db lifetime terminated"); });

      myDb = res.Db;
      myBuildConfigurations = new OptimizedPersistentSortedMap<string, string>(lifetime,
        GetMap("BuildConfigurations", UnsafeMarshallers.UnicodeStringMarshaller, UnsafeMarshallers.UnicodeStringMarshaller));
    }

    public IPersistentSortedMap<TKey, TValue> GetMap<TKey, TValue>(string mapId, IUnsafeMarshaller<TKey> keyMarshaller, IUnsafeMarshaller<TValue> valueMarshaller, bool verifyTypes = true)
    {
      return myDb.GetMap(mapId, keyMarshaller, valueMarshaller, verifyTypes);
    }

    public IStorageScope GetBuildConfigurationStorageScope(BuildConfigurationInfo info)
    {
      var idString = info.Identity.ToString();
      // The name is recorded only the first time an identity is seen, so a later rename of the
      // same configuration is not written back.
      if (!myBuildConfigurations.ContainsKey(idString))
        myBuildConfigurations[idString] = info.Name;
      // Example: identity text "abc" and map id "ModuleInstance" give the stored map id
      // "bc\abc:ModuleInstance".
      return new StorageScope(myDb, @"bc\" + idString);
    }
  }

  public class StorageLocation : IStorageLocation
  {
    public StorageLocation([NotNull] ISolutionCaches solutionCaches)
    {
      if (solutionCaches == null) throw new ArgumentNullException(nameof(solutionCaches));
      Directory = solutionCaches.GetCacheFolder() / "DPA";
      Logger.GetLogger<StorageLocation>().Info($"Storage location: {Directory}");
    }

    public FileSystemPath Directory { get; }
  }

  public class StorageScope : IStorageScope
  {
    private readonly IKeyValueDb myDb;
    private readonly string myPrefix;

    public StorageScope([NotNull] IKeyValueDb db, [NotNull] string prefix)
    {
      myDb = db ?? throw new ArgumentNullException(nameof(db));
      myPrefix = prefix ?? throw new ArgumentNullException(nameof(prefix));
    }

    public IPersistentSortedMap<TKey, TValue> GetMap<TKey, TValue>(string mapId, IUnsafeMarshaller<TKey> keyMarshaller, IUnsafeMarshaller<TValue> valueMarshaller, bool verifyTypes = true)
    {
      return myDb.GetMap(myPrefix + ":" + mapId, keyMarshaller, valueMarshaller, verifyTypes);
    }
  }
}
