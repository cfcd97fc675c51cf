/*
 * Keeps the launched processes' names as a set in a persistent map named LaunchedProcesses. Each
 * name is stored as both key and value, and an unlimited cache keeps every entry in memory.
 */
using System.Collections.Generic;
using System.Linq;
using DPA.Plugin.Model.Id;
using JetBrains.Annotations;
using JetBrains.Application.PersistentMap;
using JetBrains.Lifetimes;
using JetBrains.Util.Caches;

namespace DPA.Plugin.Dal.Storage.Impl
{
  /// <summary>The names of the processes launched under DPA, kept as the ids of their strings.</summary>
  [UsedImplicitly]
  public class ProcessesStorage : IProcessesStorage
  {
    private readonly OptimizedPersistentSortedMap<StringId, StringId> myProcessNames;

    public ProcessesStorage(Lifetime lifetime, [NotNull] IStorageScope storageScope)
    {
      myProcessNames = new OptimizedPersistentSortedMap<StringId, StringId>(
        lifetime,
        storageScope.GetMap("LaunchedProcesses", StringId.UnsafeMarshaller, StringId.UnsafeMarshaller))
        {
          Cache = new UnlimitedCache<StringId, StringId>()
        };
    }

    /// <returns>false when the name is there already</returns>
    public bool TryAddProcessName(StringId processName)
    {
      // Checks first, so a repeated name leaves the map alone and reports false.
      if (myProcessNames.ContainsKey(processName)) return false;
      myProcessNames[processName] = processName;
      return true;
    }

    public IReadOnlyList<StringId> GetLaunchedProcesses()
    {
      // ToList builds a new list, so callers get a snapshot that later adds do not change.
      return myProcessNames.Keys.ToList();
    }
  }
}
