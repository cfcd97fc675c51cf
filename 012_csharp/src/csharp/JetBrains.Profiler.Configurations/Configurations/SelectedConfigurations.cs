/*
 * Tracks the configuration selected per runtime for one action, storing only choices that differ
 * from the default map. Reads go through the indexed entry. Writes go through the setter and
 * remover delegates that Build binds to the live settings store with the given expression. Updated
 * is only stored and handed out.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Rider.Model;

namespace JetBrains.Profiler.Configurations
{
  public class SelectedConfigurations
  {
    private readonly IIndexedEntry<Runtime, Guid> myIndexedEntry;
    private readonly Action<Runtime, Guid> mySetter;
    private readonly Action<Runtime> myRemover;

    public IDataSignal Updated;
    private readonly Dictionary<Runtime, Guid> myDefaultMap;

    private SelectedConfigurations(IIndexedEntry<Runtime, Guid> indexedEntry, Action<Runtime, Guid> setter,
      Action<Runtime> remover, IDataSignal updated, Dictionary<Runtime, Guid> defaultMap)
    {
      myIndexedEntry = indexedEntry;
      mySetter = setter;
      myRemover = remover;
      Updated = updated;
      myDefaultMap = defaultMap;
    }

    /// <summary>
    /// Falls back to the default when nothing is stored for the runtime. A stored Guid.Empty stands
    /// for an explicit empty choice and yields null.
    /// </summary>
    [CanBeNull]
    public ConfigurationId Get(Runtime runtime)
    {
      if (!myIndexedEntry.TryGet(runtime, out var guid))
        return GetDefault(runtime);

      return ToConfigurationId(guid);
    }

    private static ConfigurationId ToConfigurationId(Guid guid)
    {
      return guid != Guid.Empty ? new ConfigurationId(guid) : null;
    }

    /// <summary>
    /// Picking the default deletes the stored value; any other id is stored, with null written as
    /// Guid.Empty. With the profile defaults, Set(Mono, null) stores Empty so Get returns null,
    /// while Set with the Mono timeline id removes the entry. For a runtime with no default, null
    /// matches it and is removed.
    /// </summary>
    public void Set(Runtime runtime, [CanBeNull] ConfigurationId configurationId)
    {
      if (Equals(GetDefault(runtime), configurationId))
      {
        myRemover(runtime);
        return;
      }

      mySetter(runtime, ToGuid(configurationId));
    }

    private static Guid ToGuid(ConfigurationId configurationId)
    {
      return configurationId?.Id ?? Guid.Empty;
    }

    [CanBeNull]
    private ConfigurationId GetDefault(Runtime runtime)
    {
      return ToConfigurationId(myDefaultMap.TryGetValue(runtime, out var guid) ? guid : Guid.Empty);
    }

    public static SelectedConfigurations Build(IContextBoundSettingsStore liveSettings, IDataSignal updateSignal,
      Expression<Func<ConfigurationsStore, IIndexedEntry<Runtime, Guid>>> mapExpression, IIndexedEntry<Runtime, Guid> indexedEntry,
      Dictionary<Runtime, Guid> defaultMap)
    {
      return new SelectedConfigurations(indexedEntry,
        (runtime, id) => liveSettings.SetIndexedValue(mapExpression, runtime, id),
        runtime => liveSettings.RemoveIndexedValue(mapExpression, runtime), updateSignal, defaultMap);
    }
  }
}
