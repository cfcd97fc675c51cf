/*
 * Persists the outdater's archive in four maps from the given storage scope: module instances,
 * per-module dictionaries of method body hashes keyed by metadata token, method instances, and
 * active issues with the method instance ids each one refers to. Each map is wrapped in an
 * OptimizedPersistentSortedMap with an UnlimitedCache. Module and method instances get fresh ids
 * from the shared IIdGenerator when they are created, and later reads, updates and removals go by
 * those ids. The hash map uses the same keys as the module map and is kept in step with it: direct
 * removal and the module cleaning enumerator both drop a module's hashes too.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DPA.Plugin.Dal.Storage.Impl.Marshallers;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using JetBrains.Application.PersistentMap;
using JetBrains.Annotations;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Access;
using JetBrains.Util;
using JetBrains.Util.Caches;
using JetBrains.Util.Logging;
using JetBrains.Util.PersistentMap;
      

namespace DPA.Plugin.Dal.Storage.Impl
{
  [UsedImplicitly]
  public class OutdaterArchiveStorage : IOutdaterArchiveStorage
  {
    private const bool Asserts = false;
    [NotNull] private readonly IIdGenerator myIdGenerator;
    private readonly OptimizedPersistentSortedMap<ModuleInstanceId, ModuleInstance> myModuleInstanceStorage;
    /// <summary>
    /// Shares its keys with myModuleInstanceStorage, and its entries are removed together with the
    /// module instance they belong to.
    /// </summary>
    private readonly OptimizedPersistentSortedMap<ModuleInstanceId, Dictionary<MetadataToken, MethodBodyHash>> myModuleHashesStorage;
    private readonly OptimizedPersistentSortedMap<MethodInstanceId, MethodInstance> myMethodInstanceStorage;
    private readonly OptimizedPersistentSortedMap<IssueId, MethodInstanceId[]> myActualIssues;

    public OutdaterArchiveStorage(Lifetime lifetime, [NotNull] IStorageScope storageScope, [NotNull] IIdGenerator idGenerator)
    {
      if (idGenerator == null) throw new ArgumentNullException(nameof(idGenerator));

      myIdGenerator = idGenerator;
      myModuleInstanceStorage =
        new OptimizedPersistentSortedMap<ModuleInstanceId, ModuleInstance>(
          lifetime, 
          storageScope.GetMap("ModuleInstance", ModuleInstanceId.UnsafeMarshaller, StructUnsafeMarshaller<ModuleInstance>.Instance))
          {
            Cache = new UnlimitedCache<ModuleInstanceId, ModuleInstance>()
          };
      // The map is looked up by its id string, such as "myModuleHashesStorage", so renaming it
      // leaves earlier data behind under the old id. The dictionary is written as a collection of
      // key/value pairs, and on read the factory rebuilds it with the stored count as capacity.
      myModuleHashesStorage = new OptimizedPersistentSortedMap<ModuleInstanceId, Dictionary<MetadataToken, MethodBodyHash>>(
        lifetime, 
        storageScope.GetMap("myModuleHashesStorage", ModuleInstanceId.UnsafeMarshaller, UnsafeMarshallers.GetCollectionMarshaller(
          new KeyValuePairUnsafeMarshaller<MetadataToken, MethodBodyHash>(new MetadataTokenUnsafeMarshaller(), MethodBodyHash.UnsafeMarshaller), 
          capacity => new Dictionary<MetadataToken, MethodBodyHash>(capacity))))
        {
          Cache = new UnlimitedCache<ModuleInstanceId, Dictionary<MetadataToken, MethodBodyHash>>()
        };
      myMethodInstanceStorage = new OptimizedPersistentSortedMap<MethodInstanceId, MethodInstance>(
        lifetime, 
        storageScope.GetMap("MethodInstance", MethodInstanceId.UnsafeMarshaller, StructUnsafeMarshaller<MethodInstance>.Instance))
        {
          Cache = new UnlimitedCache<MethodInstanceId, MethodInstance>()
        };
      // The array marshaller is built from the MethodInstanceId marshaller's own Unmarshal and
      // Marshal methods.
      myActualIssues = new OptimizedPersistentSortedMap<IssueId, MethodInstanceId[]>(
        lifetime,
        storageScope.GetMap("myActualIssues", IssueId.UnsafeMarshaller, UnsafeMarshallers.GetArrayMarshaller(
          MethodInstanceId.UnsafeMarshaller.Unmarshal, MethodInstanceId.UnsafeMarshaller.Marshal)))
        {
          Cache = new UnlimitedCache<IssueId, MethodInstanceId[]>()
        };
    }

    /// <summary>
    /// Returns null when no hashes were stored for the module, so callers must check before use.
    /// </summary>
    public Dictionary<MetadataToken, MethodBodyHash> TryGetMethodBodyHashes(ModuleInstanceId moduleInstanceId)
    {
      Dictionary<MetadataToken, MethodBodyHash> existingHashes;
      if (!myModuleHashesStorage.TryGetValue(moduleInstanceId, out existingHashes)) return null;
      return existingHashes;
    }

    /// <summary>
    /// Replaces any dictionary already stored for this module as a whole; old and new entries are
    /// not merged.
    /// </summary>
    public void SetMethodBodyHashes(ModuleInstanceId moduleInstanceId, Dictionary<MetadataToken, MethodBodyHash> hashes)
    {
      myModuleHashesStorage[moduleInstanceId] = hashes;
    }

    public ModuleInstanceId CreateModuleInstance(ModuleInstance moduleInstance)
    {
      // A new id is drawn on every call, so storing the same instance twice gives two entries with
      // different ids.
      var moduleInstanceId = myIdGenerator.NextModuleInstanceId();
      myModuleInstanceStorage[moduleInstanceId] = moduleInstance;
      return moduleInstanceId;
    }

    public ModuleInstance GetModuleInstance(ModuleInstanceId moduleInstanceId)
    {
      return myModuleInstanceStorage[moduleInstanceId];
    }

    public void RemoveModuleInstance(ModuleInstanceId moduleInstanceId)
    {
      myModuleInstanceStorage.Remove(moduleInstanceId);
      // Dropping the hashes here keeps myModuleHashesStorage free of entries for modules that no
      // longer exist. Method instances and issues that point at this module are left as they are.
      myModuleHashesStorage.Remove(moduleInstanceId);
    }

    public IKeyValueEnumerator<ModuleInstanceId, ModuleInstance> GetModuleInstanceCleaningEnumerator(Func<ModuleInstanceId, bool> removeAllMatches)
    {
      var enumerator = myModuleInstanceStorage.GetCleaningEnumerator(removeAllMatches);
      // The handler is attached before the enumerator is returned, so each key the caller's
      // enumeration marks for removal also loses its hash entry. removeAllMatches decides which
      // keys get marked.
      enumerator.OnKeyMarkedForRemoval += moduleInstanceId => { myModuleHashesStorage.Remove(moduleInstanceId); };
      return enumerator;
    }

    public MethodInstanceId CreateMethodInstance(MethodInstance methodInstance)
    {
      var methodInstanceId = myIdGenerator.NextMethodInstanceId();
      myMethodInstanceStorage[methodInstanceId] = methodInstance;
      return methodInstanceId;
    }

    public MethodInstance GetMethodInstance(MethodInstanceId methodInstanceId)
    {
      return myMethodInstanceStorage[methodInstanceId];
    }

    public void RemoveMethodInstance(MethodInstanceId methodInstanceId)
    {
      myMethodInstanceStorage.Remove(methodInstanceId);
    }

    public void UpdateMethodInstance(MethodInstanceId methodInstanceId, MethodInstance methodInstance)
    {
      myMethodInstanceStorage[methodInstanceId] = methodInstance;
    }

    public IKeyValueEnumerator<MethodInstanceId, MethodInstance> GetMethodInstanceCleaningEnumerator(Func<MethodInstanceId, bool> removeAllMatches)
    {
      // Unlike the module variant, this removes no companion entries.
      return myMethodInstanceStorage.GetCleaningEnumerator(removeAllMatches);
    }

    public IEnumerable<KeyValuePair<IssueId, MethodInstanceId[]>> EnumerateActiveIssues()
    {
      // Returns the map itself rather than a copy.
      return myActualIssues;
    }

    public void RemoveActiveIssue(IssueId issueId)
    {
      myActualIssues.Remove(issueId);
    }

    public void AddActiveIssue(IssueId issueId, MethodInstanceId[] methodInstanceIds)
    {
      // Assigns through the indexer, so an existing entry for the issue is replaced;
      // UpdateActiveIssue does the same.
      myActualIssues[issueId] = methodInstanceIds;
    }

    public void UpdateActiveIssue(IssueId issueId, MethodInstanceId[] methodInstanceIds)
    {
      myActualIssues[issueId] = methodInstanceIds;
    }

    private void AssertModuleFree(ModuleInstanceId moduleInstanceId)
    {
      if (myMethodInstanceStorage.Any(f => f.Value.ModuleInstanceId == moduleInstanceId)) System.Diagnostics.Debugger.Launch();
    }

    private void AssertMethodFree(MethodInstanceId methodInstanceId)
    {
      if (myActualIssues.Any(f => f.Value.Contains(methodInstanceId))) System.Diagnostics.Debugger.Launch();
    }

    private void AssertIssueExists(IssueId issueId)
    {
      if (!myActualIssues.ContainsKey(issueId)) System.Diagnostics.Debugger.Launch();
    }

    private static readonly ILogger ourLogger = Logger.GetLogger<OutdaterArchiveStorage>();
#pragma warning disable 0414
    /// <summary>
    /// Writes the sizes of the module, method and issue maps at verbose level; the hash map is not
    /// counted.
    /// </summary>
    public void LogStatistics()
    {
      ourLogger.Verbose("Stored {0} count: {1}", nameof(ModuleInstance), myModuleInstanceStorage.Count);
      ourLogger.Verbose("Stored {0} count: {1}", nameof(MethodInstance), myMethodInstanceStorage.Count);
      ourLogger.Verbose("Stored {0} count: {1}", "Issue", myActualIssues.Count);
    }
  }
}
