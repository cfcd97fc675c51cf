/*
 * Keeps an in-memory tree of where recorded issues point in code, and mirrors every change into
 * the outdater archive storage. The tree runs from module file name to MVID, then to type and
 * method name, then to method body hash. LoadArchive rebuilds the tree from stored active issues,
 * AddIssue attaches the frames of a new issue's stack trace, and RemoveIssue prunes the tree
 * upward from the issue's entries. When a module is loaded again, Outdate compares archived
 * methods with the new build's body hashes: issues on vanished bodies are removed and announced
 * through OnIssueOutdated, and surviving methods move under one module instance. Iteration fields
 * record Outdate's position so that removals made inside its loops leave the collections being
 * enumerated unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DPA.Plugin.Dal;
using DPA.Plugin.Dal.Storage;
using DPA.Plugin.Implementation.Inspector;
using DPA.Plugin.Metadata;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using DPA.Plugin.Model.Runtime;
using JetBrains.Collections;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace DPA.Plugin.Implementation.ActualIssuesService
{
  public class IssuesArchive : IIssuesArchive, IOutdater
  {
    private static readonly ILogger ourLogger = Logger.GetLogger<IssuesArchive>();

    private readonly IOutdaterArchiveStorage             myOutdaterArchiveStorage;
    private readonly IStringStorage                      myStringStorage;
    /// <summary>
    /// Root of the tree, keyed by module file name; each group holds one module instance per MVID.
    /// </summary>
    private readonly Dictionary<string, ModuleGroup>     myModuleGroups = new();
    /// <summary>
    /// Every archived issue with the method instances it is attached to; RemoveIssue looks up what
    /// to prune here.
    /// </summary>
    private readonly Dictionary<IssueId, IssueLocation> myIssues = new();

    /// <summary>
    /// Для паранойи и трейсов
    /// </summary>
    private string         myIteratingModuleGroupName;
    /// <summary>
    /// Together with the group name above, these mark the node Outdate is currently enumerating at
    /// each level, which RemoveIssueEntry compares against before changing any collection.
    /// </summary>
    private Guid           myIteratingModuleMvid;
    private TypeFqnAndMethodName myIteratingMethodGroupName;
    private MethodBodyHash myIteratingMethodHash;

    public IssuesArchive(Lifetime lifetime, IOutdaterArchiveStorage outdaterArchiveStorage, IStringStorage stringStorage)
    {
      myOutdaterArchiveStorage = outdaterArchiveStorage;
      myStringStorage = stringStorage;

      // Method hash caches are only written to storage here, when the lifetime ends; the methods
      // that fill them do not store them.
      lifetime.OnTermination(PersistHashesCache);
    }

    private void PersistHashesCache()
    {
      foreach (var (_, moduleGroup) in myModuleGroups)
      {
        foreach (var (_, moduleInstance) in moduleGroup.ModulesByMvid)
        {
          // Instances loaded with no stored hashes received an empty cache, so every instance has
          // a cache to write.
          myOutdaterArchiveStorage.SetMethodBodyHashes(moduleInstance.Id, moduleInstance.MethodHashCache);
        }
      }
    }

    public ISignal<IssueId> OnIssueOutdated { get; } = new Signal<IssueId>("OnIssueOutdated");

    /// <summary>
    /// Sets IlHash on each persisted method of a persisted module, taking it from the instance's
    /// cache by metadata token when present; the lazy metadata is only created on a cache miss.
    /// Getting the module instance also creates its storage row when the name and MVID pair is new.
    /// </summary>
    public void CalculateIlHashes(Lazy<IModuleMetadata> metadata, RuntimeModule module)
    {
      if (!module.Module.IsPersisted)
        return;

      var moduleInstance = GetOrCreateModuleInstance(module.Path.Name, module.Mvid);

      foreach (var runtimeMethod in module.Methods.Where(f => f.Method.IsPersisted))
      {
        if (moduleInstance.MethodHashCache.TryGetValue(runtimeMethod.MetadataToken, out var ilHash))
          runtimeMethod.IlHash = ilHash;
        else
        {
          runtimeMethod.IlHash = metadata.Value.CalculateHash(runtimeMethod.MetadataToken);
          // When no hash can be calculated, IlHash stays null and nothing is cached, so it is
          // tried again next time and AddIssue skips that method.
          if (runtimeMethod.IlHash.HasValue)
            moduleInstance.MethodHashCache.Add(runtimeMethod.MetadataToken, runtimeMethod.IlHash.Value);
        }
      }
    }

    /// <summary>
    /// Lazy iterator: storage is read and the tree built only as the caller enumerates.
    /// Cancellation stops quietly and leaves unreached issues in storage. An issue that fails to
    /// load is deleted from the stored active issues.
    /// </summary>
    public IEnumerable<IssueId> LoadArchive(CancellationToken cancellationToken)
    {
      foreach (var (issueId, methodInstanceIds) in myOutdaterArchiveStorage.EnumerateActiveIssues())
      {
        if (cancellationToken.IsCancellationRequested)
          break;

        if (TryLoadIssue(methodInstanceIds, issueId))
          yield return issueId;
        else
          myOutdaterArchiveStorage.RemoveActiveIssue(issueId);
      }
    }

    /// <summary>
    /// Rebuilds each path from ids already in storage, so unlike AddMethod it persists no strings
    /// and creates no rows. Any exception, including Add throwing for an issue id already in
    /// myIssues, is logged and returned as false.
    /// </summary>
    private bool TryLoadIssue(MethodInstanceId[] methodInstanceIds, IssueId issueId)
    {
      try
      {
        ourLogger.Trace("Load issue issueId:{0}", issueId);
        var issueLocation = new IssueLocation();

        foreach (var methodInstanceId in methodInstanceIds)
        {
          var methodInstance = myOutdaterArchiveStorage.GetMethodInstance(methodInstanceId);
          var moduleInstance = myOutdaterArchiveStorage.GetModuleInstance(methodInstance.ModuleInstanceId);
          ourLogger.Trace("Issue location issueId:{0} moduleInstanceId:{1} methodInstanceId:{2}", issueId, methodInstance.ModuleInstanceId, methodInstanceId);

          var moduleName = myStringStorage.LoadString(moduleInstance.NameId);
          if (!myModuleGroups.TryGetValue(moduleName, out var moduleGroup))
          {
            moduleGroup = new ModuleGroup(moduleName, moduleInstance.NameId);
            myModuleGroups.Add(moduleName, moduleGroup);
          }

          if (!moduleGroup.ModulesByMvid.TryGetValue(moduleInstance.MVID, out var targetModuleInstance))
          {
            // The stored hash cache may be null; the ModuleInstance constructor then starts an
            // empty one.
            targetModuleInstance = new ModuleInstance(moduleGroup, moduleInstance.MVID, methodInstance.ModuleInstanceId,
              myOutdaterArchiveStorage.TryGetMethodBodyHashes(methodInstance.ModuleInstanceId));
            moduleGroup.ModulesByMvid.Add(moduleInstance.MVID, targetModuleInstance);
          }

          var moduleType = new TypeFqnAndMethodName(myStringStorage.LoadString(methodInstance.TypeId), myStringStorage.LoadString(methodInstance.NameId));
          if (!targetModuleInstance.MethodGroupsByName.TryGetValue(moduleType, out var targetMethodGroup))
          {
            targetMethodGroup = new MethodGroup(targetModuleInstance, moduleType, methodInstance.TypeId, methodInstance.NameId);
            targetModuleInstance.MethodGroupsByName.Add(moduleType, targetMethodGroup);
          }

          if (!targetMethodGroup.MethodsByHash.TryGetValue(methodInstance.MethodBodyHash, out var targetMethodInstance))
          {
            targetMethodInstance = new MethodInstance(targetMethodGroup, methodInstance.MethodBodyHash, methodInstanceId);
            targetMethodGroup.MethodsByHash.Add(methodInstance.MethodBodyHash, targetMethodInstance);
          }

          // When two stored ids resolve to the same method instance, the issue is attached only
          // once.
          if (!targetMethodInstance.Issues.ContainsKey(issueId))
          {
            targetMethodInstance.Issues.Add(issueId, issueLocation);
            issueLocation.Entries.Add(targetMethodInstance);
          }
        }

        myIssues.Add(issueId, issueLocation);
      }
      catch (Exception e)
      {
        ourLogger.Error(e, ExceptionOrigin.Other, $"Issue issueId:{issueId} loading failed");
        return false;
      }

      return true;
    }

    /// <summary>
    /// Requires method.IlHash to have a value, which AddIssue's filter ensures. Missing nodes get
    /// persisted name strings and new storage rows.
    /// </summary>
    private void AddMethod(RuntimeMethod method, IssueId issueId, IssueLocation issueLocation)
    {
      var moduleInstance = GetOrCreateModuleInstance(method.Method.Module.Name, method.RuntimeModule.Mvid);
      var moduleType = new TypeFqnAndMethodName(method.Method);
      if (!moduleInstance.MethodGroupsByName.TryGetValue(moduleType, out var methodGroup))
      {
        var type = myStringStorage.PersistString(method.Method.NameParts.NamespaceAndType);
        var name = myStringStorage.PersistString(method.Method.NameParts.Name);
        methodGroup = new MethodGroup(moduleInstance, moduleType, type.Id, name.Id);
        moduleInstance.MethodGroupsByName.Add(moduleType, methodGroup);
      }

      if (!methodGroup.MethodsByHash.TryGetValue(method.IlHash.Value, out var methodInstance))
      {
        var methodInstanceId = myOutdaterArchiveStorage.CreateMethodInstance(
          new Dal.MethodInstance(methodGroup.TypeId, methodGroup.NameId, moduleInstance.Id, method.IlHash.Value));
        methodInstance = new MethodInstance(methodGroup, method.IlHash.Value, methodInstanceId);
        methodGroup.MethodsByHash.Add(method.IlHash.Value, methodInstance);
        ourLogger.Trace("CreateMethodInstance for issueId:{0} moduleInstanceId:{1} methodInstanceId:{2}", issueId, moduleInstance.Id, methodInstanceId);
      }

      if (!methodInstance.Issues.ContainsKey(issueId))
      {
        methodInstance.Issues.Add(issueId, issueLocation);
        issueLocation.Entries.Add(methodInstance);
      }
    }

    /// <summary>
    /// Get-or-create at both levels: a new group persists the module name to get its string id, and
    /// a new instance gets a storage row built from the MVID and that id.
    /// </summary>
    private ModuleInstance GetOrCreateModuleInstance(string moduleName, Guid mvid)
    {
      if (!myModuleGroups.TryGetValue(moduleName, out var moduleGroup))
      {
        var persistName = myStringStorage.PersistString(moduleName);
        moduleGroup = new ModuleGroup(moduleName, persistName.Id);
        myModuleGroups.Add(moduleName, moduleGroup);
      }

      if (!moduleGroup.ModulesByMvid.TryGetValue(mvid, out var moduleInstance))
      {
        var moduleInstanceId = myOutdaterArchiveStorage.CreateModuleInstance(new Dal.ModuleInstance(mvid, moduleGroup.NameId));
        ourLogger.Trace("CreateModuleInstance moduleInstanceId:{0}", moduleInstanceId);
        moduleInstance = new ModuleInstance(moduleGroup, mvid, moduleInstanceId);
        moduleGroup.ModulesByMvid.Add(mvid, moduleInstance);
      }

      return moduleInstance;
    }

    /// <summary>
    /// The issue is registered before walking frames, and Add throws if the id is already archived.
    /// Null frames, frames from a module with an empty MVID and methods without an IL hash are
    /// skipped, so an issue may end with no entries and is still stored as active with an empty id
    /// array.
    /// </summary>
    public void AddIssue(RuntimeIssue matchedIssue)
    {
      var issueLocation = new IssueLocation();
      myIssues.Add(matchedIssue.IssueId, issueLocation);

      // для каждого метода, начиная с root, добавляем навигацию к сообщению
      foreach (var method in matchedIssue.RuntimeStackTrace.StackFrames
        .WhereNotNull()
        .Select(frame => frame.Method)
        .Where(method => method.RuntimeModule.Mvid != Guid.Empty && method.IlHash.HasValue))
      {
        AddMethod(method, matchedIssue.IssueId, issueLocation);
      }

      myOutdaterArchiveStorage.AddActiveIssue(matchedIssue.IssueId, issueLocation.Entries.Select(f => f.Id).ToArray());
    }

    /// <summary>
    /// An unknown id only logs a warning. The issue leaves memory and storage before its entries
    /// are pruned.
    /// </summary>
    public void RemoveIssue(IssueId issueId)
    {
      ourLogger.Trace("RemoveIssue issueId:{0}", issueId);
      if (!myIssues.TryGetValue(issueId, out var issueLocation))
      {
        ourLogger.Warn("Issue with id {0} not found", issueId);
        return;
      }

      myIssues.Remove(issueId);
      myOutdaterArchiveStorage.RemoveActiveIssue(issueId);

      foreach (var entry in issueLocation.Entries)
        RemoveIssueEntry(issueId, entry);
    }

    /// <summary>
    /// Removes the issue from one method instance and prunes upward, stopping at the first level
    /// that is still in use or is being enumerated by Outdate. Example: while Outdate walks group G
    /// at hash H, an entry in G with hash H2 loses the issue, but even if it becomes empty it stays
    /// in G.MethodsByHash, because that dictionary is being enumerated.
    /// </summary>
    private void RemoveIssueEntry(IssueId issueId, MethodInstance methodInstance)
    {
      var methodGroup = methodInstance.MethodGroup;
      var moduleInstance = methodGroup.ModuleInstance;
      var moduleGroup = moduleInstance.ModuleGroup;

      // Each flag is true when the entry differs from Outdate's position at that level or any
      // level above it. Outside Outdate the group name is null, so all four are true and the full
      // prune runs.
      var prepareOutdate = moduleGroup.Name != myIteratingModuleGroupName;
      var mvidOutdate = prepareOutdate || moduleInstance.Mvid != myIteratingModuleMvid;
      var methodGroupOutdate = mvidOutdate || methodGroup.TypeFqnAndMethodName != myIteratingMethodGroupName;
      var methodOutdate = methodGroupOutdate || methodInstance.MethodBodyHash != myIteratingMethodHash;

      // This is the very instance whose Issues OutdateMethodGroup is enumerating; that loop
      // deletes its row itself.
      if (!methodOutdate)
      {
        ourLogger.Trace("RemoveIssueEntry do nothing issueId:{0} methodInstanceId:{1}", issueId, methodInstance.Id);
        return;
      }

      ourLogger.Trace("RemoveIssueEntry don't update methodInstance issueId:{0} methodInstanceId:{1}", issueId, methodInstance.Id);
      methodInstance.Issues.Remove(issueId);
      if (methodInstance.Issues.Count != 0)
        return;

      // The entry is still in the method group whose MethodsByHash is being enumerated, so the
      // empty instance is left in place.
      if (!methodGroupOutdate)
        return;

      methodGroup.MethodsByHash.Remove(methodInstance.MethodBodyHash);
      ourLogger.Trace("RemoveIssueEntry remove methodInstance issueId:{0} methodInstanceId:{1}", issueId, methodInstance.Id);
      myOutdaterArchiveStorage.RemoveMethodInstance(methodInstance.Id);

      if (methodGroup.MethodsByHash.Count != 0)
        return;

      // The module instance whose MethodGroupsByName is being enumerated keeps the empty group.
      // Module groups and module instances are never removed here.
      if (!mvidOutdate)
        return;

      moduleInstance.MethodGroupsByName.Remove(methodGroup.TypeFqnAndMethodName);
    }

    /// <summary>
    /// Moves every archived instance of a module name into a single target instance for the loaded
    /// build, dropping method instances whose body hash no longer exists there.
    /// </summary>
    public void Outdate(IModuleMetadata module)
    {
      // Инспекции не собирают навигацию в сборках без тел методов
      if (!module.IsImageBodyLoaded)
        return;

      var routeModuleName = ModuleInstance.GetModuleName(module);

      // Для модулей отсутствующих в myModuleGroups маршрутизация осуществляться не будет
      if (!myModuleGroups.TryGetValue(routeModuleName, out var moduleGroup))
        return;

      myIteratingModuleGroupName = routeModuleName;

      ModuleInstance targetModuleInstance;
      // An empty MVID never matches, so a fresh instance and storage row are made every time. A
      // newly made target is not in ModulesByMvid during the loop, so it is never visited as a
      // source.
      if (module.MVID == Guid.Empty || !moduleGroup.ModulesByMvid.TryGetValue(module.MVID, out targetModuleInstance))
      {
        var moduleInstanceId = myOutdaterArchiveStorage.CreateModuleInstance(new Dal.ModuleInstance(module.MVID, moduleGroup.NameId));
        targetModuleInstance = new ModuleInstance(moduleGroup, module.MVID, moduleInstanceId);
      }

      foreach (var (mvid, sourceModuleInstance) in moduleGroup.ModulesByMvid)
      {
        // Skips only a target that already existed; every other instance is a source emptied into
        // the target.
        if (module.MVID != Guid.Empty && module.MVID == mvid)
          continue;

        myIteratingModuleMvid = mvid;
        ourLogger.Trace("Outdating moduleInstanceId:{0}", sourceModuleInstance.Id);

        foreach (var (fqnAndMethodName, sourceMethodGroup) in sourceModuleInstance.MethodGroupsByName)
        {
          myIteratingMethodGroupName = fqnAndMethodName;

          // These hashes also go into the target's cache, so CalculateIlHashes can reuse them for
          // the new build.
          var hashes = module.GetMethodsHashes(fqnAndMethodName);
          targetModuleInstance.CacheHashes(hashes);
          OutdateMethodGroup(sourceMethodGroup, hashes, targetModuleInstance);
        }

        // The source's storage row is dropped once its groups are processed; its in-memory object
        // goes when ModulesByMvid is replaced below.
        myOutdaterArchiveStorage.RemoveModuleInstance(sourceModuleInstance.Id);
      }

      // The group ends holding only the target. Example: sources X and Y, new build Z, where only
      // Y's bodies are unchanged: Y's methods move into Z and ModulesByMvid becomes just Z. If
      // nothing survived, the whole group leaves memory.
      if (targetModuleInstance.MethodGroupsByName.Count != 0)
      {
        moduleGroup.ModulesByMvid.Clear();
        moduleGroup.ModulesByMvid.Add(targetModuleInstance.Mvid, targetModuleInstance);
      }
      else
      {
        myModuleGroups.Remove(routeModuleName);
      }

      // Only the group name is reset; while it is null, RemoveIssueEntry treats every entry as
      // outside the loop whatever the other fields hold.
      myIteratingModuleGroupName = null;
    }

    /// <summary>
    /// A method instance survives when any method with that type and name in the new build has the
    /// same body hash; the others lose all their issues and their storage rows.
    /// </summary>
    private void OutdateMethodGroup(MethodGroup outdatingMethodGroup,
      List<KeyValuePair<JetBrains.Metadata.Access.MetadataToken, MethodBodyHash>> hashes,
      ModuleInstance targetModule)
    {
      var survivedMethods = new List<MethodInstance>(outdatingMethodGroup.MethodsByHash.Count);
      foreach (var (outdatingMethodHash, outdatingMethod) in outdatingMethodGroup.MethodsByHash)
      {
        myIteratingMethodHash = outdatingMethodHash;
        if (hashes.All(f => f.Value != outdatingMethodHash))
        {
          // RemoveIssue reaches this same instance through the issue's entries, but
          // RemoveIssueEntry's position check leaves its Issues unchanged, so this enumeration
          // stays valid. The issue is already gone when the signal fires.
          foreach (var (issueIde, _) in outdatingMethod.Issues)
          {
            RemoveIssue(issueIde);
            OnIssueOutdated.Fire(issueIde);
          }

          myOutdaterArchiveStorage.RemoveMethodInstance(outdatingMethod.Id);
          ourLogger.Trace("OutdateMethodGroup remove methodInstanceId:{0}", outdatingMethod.Id);
        }
        else
        {
          survivedMethods.Add(outdatingMethod);
        }
      }

      if (survivedMethods.Count > 0)
        AddSurvivedMethod(survivedMethods, GetTargetMethodGroup(targetModule, outdatingMethodGroup));

      myIteratingMethodHash = default;
    }

    /// <summary>
    /// When the target group already has an instance with the same body hash, the survivor's issues
    /// are merged into it and the survivor's row is deleted instead of moved. Survivors stay in
    /// their old group's MethodsByHash; that group leaves memory with its module instance in
    /// Outdate.
    /// </summary>
    private void AddSurvivedMethod(List<MethodInstance> survivedMethods, MethodGroup targetMethodGroup)
    {
      void MoveMethod(MethodInstance survivedMethod)
      {
        ourLogger.Trace("Move method methodInstanceId:{0} from moduleInstanceId:{1} to moduleInstance:{2}", 
          survivedMethod.Id, survivedMethod.MethodGroup.ModuleInstance.Id ,targetMethodGroup.ModuleInstance.Id);
        // Re-parenting makes later pruning from RemoveIssueEntry walk up through the target group
        // and module instance.
        survivedMethod.MethodGroup = targetMethodGroup;
        targetMethodGroup.MethodsByHash.Add(survivedMethod.MethodBodyHash, survivedMethod);

        myOutdaterArchiveStorage.UpdateMethodInstance(survivedMethod.Id,
          new Dal.MethodInstance(targetMethodGroup.TypeId, targetMethodGroup.NameId, targetMethodGroup.ModuleInstance.Id, survivedMethod.MethodBodyHash));
      }

      void MoveIssues(MethodInstance survivedMethod, MethodInstance existingMethod)
      {
        foreach (var (issueId, issueLocation) in survivedMethod.Issues)
        {
          if (!existingMethod.Issues.ContainsKey(issueId))
          {
            existingMethod.Issues.Add(issueId, issueLocation);
            issueLocation.Entries.Add(existingMethod);
            ourLogger.Trace("Move issue issueId:{0} to methodInstanceId:{1}", issueId, existingMethod.Id);
          }

          // The location now names the existing instance instead of the survivor, and the stored
          // active issue is rewritten to match, once per moved issue.
          issueLocation.Entries.Remove(survivedMethod);
          ourLogger.Trace("Move issue issueId:{0} from methodInstanceId:{1}", issueId, survivedMethod.Id);

          myOutdaterArchiveStorage.UpdateActiveIssue(issueId, issueLocation.Entries.Select(r => r.Id).ToArray());
        }
      }

      foreach (var survivedMethod in survivedMethods)
      {
        if (!targetMethodGroup.MethodsByHash.TryGetValue(survivedMethod.MethodBodyHash, out var foundedTargetMethod))
        {
          MoveMethod(survivedMethod);
        }
        else
        {
          MoveIssues(survivedMethod, foundedTargetMethod);
          myOutdaterArchiveStorage.RemoveMethodInstance(survivedMethod.Id);
        }
      }
    }

    /// <summary>
    /// A new group reuses the source group's string ids, so no strings are persisted.
    /// </summary>
    private MethodGroup GetTargetMethodGroup(ModuleInstance targetModule, MethodGroup outdatingMethodGroup)
    {
      if (!targetModule.MethodGroupsByName.TryGetValue(outdatingMethodGroup.TypeFqnAndMethodName, out var targetMethodGroup))
      {
        targetMethodGroup = new MethodGroup(targetModule, outdatingMethodGroup.TypeFqnAndMethodName, outdatingMethodGroup.TypeId, outdatingMethodGroup.NameId);
        targetModule.MethodGroupsByName.Add(outdatingMethodGroup.TypeFqnAndMethodName, targetMethodGroup);
      }

      return targetMethodGroup;
    }
    
    /// <summary>
    /// All builds of one module file name; ModulesByMvid is sorted by Guid, so Outdate visits
    /// sources in MVID order.
    /// </summary>
    private class ModuleGroup
    {
      public ModuleGroup(string name, StringId nameId)
      {
        Name = name;
        NameId = nameId;
      }

      public string                                   Name             { get; }
      public StringId                                 NameId           { get; }
      public readonly SortedList<Guid, ModuleInstance> ModulesByMvid    = new();
    }

    /// <summary>
    /// One build of a module. MethodHashCache maps metadata token to body hash; CalculateIlHashes
    /// and Outdate fill it, and PersistHashesCache writes it out.
    /// </summary>
    private class ModuleInstance
    {
      public ModuleInstance(ModuleGroup moduleGroup, Guid mvid, ModuleInstanceId id,
        Dictionary<JetBrains.Metadata.Access.MetadataToken, MethodBodyHash> methodHashCache = null)
      {
        ModuleGroup = moduleGroup;
        Mvid = mvid;
        Id = id;
        MethodHashCache = methodHashCache ?? new Dictionary<JetBrains.Metadata.Access.MetadataToken, MethodBodyHash>();
      }

      public ModuleGroup    ModuleGroup   { get; }
      public Guid           Mvid          { get; }
      public ModuleInstanceId Id            { get; }
      public readonly Dictionary<TypeFqnAndMethodName, MethodGroup> MethodGroupsByName = new();
      public readonly Dictionary<JetBrains.Metadata.Access.MetadataToken, MethodBodyHash> MethodHashCache;

      public static string GetModuleName(IModuleMetadata module)
      {
        return module.ModulePath.Name;
      }

      /// <summary>
      /// An existing token's hash is overwritten by the new value.
      /// </summary>
      public void CacheHashes(List<KeyValuePair<JetBrains.Metadata.Access.MetadataToken, MethodBodyHash>> caches)
      {
        foreach (var (metadataToken, bodyHash) in caches)
          MethodHashCache[metadataToken] = bodyHash;
      }
    }

    private class MethodGroup{
      public MethodGroup(ModuleInstance moduleInstance, TypeFqnAndMethodName typeFqnAndMethodName, StringId typeId, StringId nameId)
      {
        ModuleInstance = moduleInstance;
        TypeFqnAndMethodName = typeFqnAndMethodName;
        TypeId = typeId;
        NameId = nameId;
      }

      public ModuleInstance                                                ModuleInstance        { get; }
      public TypeFqnAndMethodName                                          TypeFqnAndMethodName  { get; }
      public StringId                                                      TypeId                { get; }
      public StringId                                                      NameId                { get; }
      public readonly Dictionary<MethodBodyHash, MethodInstance> MethodsByHash = new();
    }

    /// <summary>
    /// MethodGroup is settable because AddSurvivedMethod re-parents survivors. Issues maps each
    /// attached issue to its shared location.
    /// </summary>
    private class MethodInstance{
      public MethodInstance(MethodGroup methodGroup, MethodBodyHash methodBodyHash, MethodInstanceId id)
      {
        MethodGroup    = methodGroup;
        MethodBodyHash = methodBodyHash;
        Id             = id;
      }

      public MethodBodyHash    MethodBodyHash     { get; }
      public MethodInstanceId Id                 { get; }
      public MethodGroup      MethodGroup      { get; set; }
      public readonly Dictionary<IssueId, IssueLocation> Issues = new();
    }

    /// <summary>
    /// One instance is shared by every method instance the issue is attached to, so a change to
    /// Entries is seen from all of them.
    /// </summary>
    private class IssueLocation
    {
      public readonly List<MethodInstance> Entries  = new();
    }
  }
}
