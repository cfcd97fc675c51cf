/*
 * Keeps the application-wide list of profiling configurations in memory and writes edits back to
 * settings. The list merges built-in defaults with user-stored entries, hides defaults marked as
 * removed, and sorts by stored ordering. The constructor binds live settings, builds the profile
 * and attach selections, loads the list once, and then listens for setting changes. Edits go
 * through a Transaction created by CreateTransaction: reads inside it see uncommitted changes, and
 * UpdateAllAndCommit saves the ordered list, commits, and then reloads AllConfigurations through
 * the callback passed in.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Extentions;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Configurations;
using JetBrains.Rider.Model;
using JetBrains.Util;
using ImmutableListOfConfigurations = System.Collections.Immutable.ImmutableList<JetBrains.Profiler.Configurations.ConfigurationEntry>;

namespace JetBrains.DotTrace.Ide.Rider.ShellComponents
{
  [ShellComponent]
  public class ConfigurationStoreManager
  {
    private readonly ISettingsStore mySettings;
    private readonly ConfigurationConverter myConverter;

    /// <summary>
    /// Starts as an empty list. Each reload replaces it with a whole new immutable list rather than
    /// changing it in place.
    /// </summary>
    public readonly IDataController<ImmutableListOfConfigurations> AllConfigurations =
      DataProviders.Create(ImmutableList<ConfigurationEntry>.Empty);

    /// <summary>
    /// Both selections are built in the constructor and refresh when their signal is raised by the
    /// settings change handler below.
    /// </summary>
    [NotNull]
    public SelectedConfigurations SelectedMapProfile;
    [NotNull]
    public SelectedConfigurations SelectedAttachProfile;

    public ConfigurationStoreManager(Lifetime lifetime,
      ISettingsStore settings,
      IHostXmlResurrector resurrector,
      IShellLocks shellLocks)
    {
      mySettings = settings;
      myConverter = new ConfigurationConverter(resurrector);

      // These schema entries are looked up only so the change handler can tell which keys in
      // ChangedEntries it cares about.
      var configurationsEntry = settings.Schema.GetEntry((ConfigurationsStore key) => key.Configurations);
      var profileOrdering = settings.Schema.GetEntry((ConfigurationsStore key) => key.ConfigurationsOrdering);
      
      var removedConfigurationsEntry =
        settings.Schema.GetEntry((ConfigurationsStore key) => key.RemovedDefaultConfigurations);
      
      var selectedProfile =
        settings.Schema.GetEntry((ConfigurationsStore key) => key.SelectedProfileConfigurationId);
      
      var selectedAttach = settings.Schema.GetEntry((ConfigurationsStore key) => key.SelectedAttachConfigurationId);

      
      var liveSettings = settings.BindToContextLive(lifetime, ContextRange.ApplicationWide);
      var store = liveSettings.GetKey<ConfigurationsStore>(SettingsOptimization.OptimizeDefault);

      var selectedProfileUpdated = DataProviders.CreateSignal();
      SelectedMapProfile = BuildProfileMap(store, liveSettings, selectedProfileUpdated);

      var selectedAttachUpdated = DataProviders.CreateSignal();
      SelectedAttachProfile = BuildAttachMap(store, liveSettings, selectedAttachUpdated);

      // The initial load must follow the selection setup, so the list is filled before any change
      // notification arrives.
      ReloadConfigurations(liveSettings);

      // A change to the configurations, their ordering or the removed-defaults set reloads the
      // list. A change to either selected id only raises that selection's signal. Each step goes
      // through shellLocks.ExecuteOrQueue and is not run directly inside the notification.
      liveSettings.Changed.Advise(lifetime, args =>
      {
        // either a configuration added or removed
        if (
          args.ChangedEntries.Contains(configurationsEntry) ||
          args.ChangedEntries.Contains(profileOrdering) ||
          args.ChangedEntries.Contains(removedConfigurationsEntry))
        {
          shellLocks.ExecuteOrQueue("profileSettingsUpdated", () => ReloadConfigurations(liveSettings));
        }

        if (args.ChangedEntries.Contains(selectedProfile))
        {
          shellLocks.ExecuteOrQueue("selectedProfileChanged", () => selectedProfileUpdated.Raise());
        }

        if (args.ChangedEntries.Contains(selectedAttach))
        {
          shellLocks.ExecuteOrQueue("selectedAttachChanged", () => selectedAttachUpdated.Raise());
        }
      });
    }

    private static SelectedConfigurations BuildAttachMap(ConfigurationsStore store,
      IContextBoundSettingsStoreLive liveSettings, IDataSignal updateSignal)
    {
      return SelectedConfigurations.Build(liveSettings, updateSignal,
        ConfigurationsStore.SelectedAttachConfigurationIdExpr, store.SelectedAttachConfigurationId,
        ConfigurationsStore.DefaultSelectedAttachConfigurationId);
    }

    private static SelectedConfigurations BuildProfileMap(ConfigurationsStore store,
      IContextBoundSettingsStoreLive liveSettings, IDataSignal updateSignal)
    {
      return SelectedConfigurations.Build(liveSettings, updateSignal,
        ConfigurationsStore.SelectedProfileConfigurationIdExpr, store.SelectedProfileConfigurationId,
        ConfigurationsStore.DefaultSelectedProfileConfigurationId);
    }

    private void ReloadConfigurations(IContextBoundSettingsStore liveSettings)
    {
      AllConfigurations.Value = LoadConfigurationsFromStoreOrdered(liveSettings, myConverter);
    }

    /// <summary>
    /// Untouched defaults are built from ConfigurationsStore.DefaultConfigurations, skipping any
    /// default whose guid also has a user-stored entry. The user entry then replaces that default.
    /// </summary>
    private static ImmutableListOfConfigurations LoadConfigurationsFromStoreOrdered(
      IContextBoundSettingsStore contextBoundStore, ConfigurationConverter converter)
    {
      var store = contextBoundStore.GetKey<ConfigurationsStore>(SettingsOptimization.OptimizeDefault);

      var userDefined = store.Configurations.EnumIndexedValues().Select(kvp => converter.From(kvp.Value)).AsList();
      var userTouchedGuids = userDefined.Select(u => u.ConfigurationId.Id).AsList();

      var defaultsNotTouched = ConfigurationsStore.DefaultConfigurations
        .Where(def => !userTouchedGuids.Contains(def.Key))
        .Select(kvp => converter.From(kvp.Value));

      // Defaults come first in the concatenation. The removed-set filter applies to every entry by
      // guid, whether it is a default or user-defined.
      var wantedConfigurations = defaultsNotTouched
        .Concat(userDefined)
        .Where(config => !store.RemovedDefaultConfigurations.ContainsIndex(config.ConfigurationId.Id));

      // The sort key is the stored ordering, falling back to the default ordering and then
      // int.MaxValue. OrderBy is stable, so ties keep concatenation order. Example: default A
      // (default 0), default B (default 1) and user C (stored 1) give keys 0, 1 and 1, so the
      // result is A, B, C.
      var orderedByStoredOrdering = wantedConfigurations.OrderBy(entry =>
      {
        var guid = entry.ConfigurationId.Id;
        var defaultOrdering =
          ConfigurationsStore.DefaultConfigurationsOrdering.GetValueSafe(guid, int.MaxValue);
        return store.ConfigurationsOrdering.Get(guid, defaultOrdering);
      });

      return ImmutableList<ConfigurationEntry>.Empty.AddRange(orderedByStoredOrdering);
    }

    /// <summary>
    /// Ordering values are the positions in the given sequence: 0, 1, 2 and so on. Configurations
    /// missing from the sequence are left untouched here; RemoveConfiguration handles removal.
    /// </summary>
    private static void SaveConfigurationsOrdered(IContextBoundSettingsStore contextBoundSettingsStore,
      IEnumerable<ConfigurationEntry> configurations, ConfigurationConverter converter)
    {
      var index = 0;

      foreach (var configuration in configurations)
      {
        var guid = configuration.ConfigurationId.Id;
        var configXml = converter.To(configuration);

        // For a default guid, only differences are stored. The XML override is kept only when it
        // differs from the default, and the ordering only when the position differs from the
        // default position.
        if (ConfigurationsStore.DefaultConfigurations.TryGetValue(guid, out var defaultConfig))
        {
          // is custom configuration with the same guid as default
          if (!configXml.Equals(defaultConfig))
            contextBoundSettingsStore.SetIndexedValue((ConfigurationsStore s) => s.Configurations, guid, configXml);
          else
            contextBoundSettingsStore.RemoveIndexedValue((ConfigurationsStore s) => s.Configurations, guid);

          // The indexer has no fallback, so every default guid needs an entry in
          // DefaultConfigurationsOrdering. Example: a default with default order 2 saved at
          // position 2 has its ordering entry removed, while the same default moved to position 0
          // stores 0.
          var defaultOrder = ConfigurationsStore.DefaultConfigurationsOrdering[guid];

          if (defaultOrder != index)
            contextBoundSettingsStore.SetIndexedValue((ConfigurationsStore s) => s.ConfigurationsOrdering, guid,
              index);
          else
            contextBoundSettingsStore.RemoveIndexedValue((ConfigurationsStore s) => s.ConfigurationsOrdering, guid);
        }
        else
        {
          // Non-default configurations always get both their XML and their position written.
          contextBoundSettingsStore.SetIndexedValue((ConfigurationsStore s) => s.Configurations, guid, configXml);
          contextBoundSettingsStore.SetIndexedValue((ConfigurationsStore s) => s.ConfigurationsOrdering, guid, index);
        }

        index++;
      }
    }

    /// <summary>
    /// Passing ReloadConfigurations as the commit callback refreshes AllConfigurations from the
    /// transaction's bound store once it commits.
    /// </summary>
    public Transaction CreateTransaction(Lifetime lifetime)
    {
      var newTransaction = mySettings.CreateNestedTransaction(lifetime, "Edit Profiling Configurations");

      return new Transaction(
        newTransaction,
        myConverter,
        ReloadConfigurations
      );
    }

    /// <summary>
    /// Holds a nested settings transaction. Its reads and writes go to that transaction until
    /// UpdateAllAndCommit is called.
    /// </summary>
    public class Transaction
    {
      private readonly ISettingsStoreInTransaction myStoreInTransaction;
      private readonly ConfigurationConverter myConverter;
      private readonly Action<IContextBoundSettingsStore> myOnCommit;
      private readonly IContextBoundSettingsStore myContextBoundStore;

      public Transaction(ISettingsStoreInTransaction storeInTransaction, ConfigurationConverter converter,
        Action<IContextBoundSettingsStore> onCommit)
      {
        myStoreInTransaction = storeInTransaction;
        myConverter = converter;
        myOnCommit = onCommit;
        // Binding to the transaction, not to the live store, lets AllConfigurations() in this
        // class see edits that are not yet committed.
        myContextBoundStore = storeInTransaction.BindToContextTransient(ContextRange.ApplicationWide);
      }

      public ImmutableListOfConfigurations AllConfigurations()
      {
        return LoadConfigurationsFromStoreOrdered(myContextBoundStore, myConverter);
      }

      /// <summary>
      /// Only the XML is written. Without an ordering entry, a non-default guid sorts with key
      /// int.MaxValue, which places it last.
      /// </summary>
      public void AddConfiguration(ConfigurationId configId, ConfigurationEntry newConfiguration)
      {
        myContextBoundStore.SetIndexedValue((ConfigurationsStore s) => s.Configurations, configId.Id,
          myConverter.To(newConfiguration));
      }

      public void RemoveConfiguration(ConfigurationId configId)
      {
        // A default is also recorded in the removed set, because otherwise the load would add it
        // back from DefaultConfigurations once its override is gone.
        if (ConfigurationsStore.DefaultConfigurations.ContainsKey(configId.Id))
          myContextBoundStore.SetIndexedValue((ConfigurationsStore s) => s.RemovedDefaultConfigurations, configId.Id,
            true);

        myContextBoundStore.RemoveIndexedValue((ConfigurationsStore s) => s.Configurations, configId.Id);
        myContextBoundStore.RemoveIndexedValue((ConfigurationsStore s) => s.ConfigurationsOrdering, configId.Id);
      }

      /// <summary>
      /// The save happens before the commit so its writes are part of the transaction. The callback
      /// then refreshes the in-memory list.
      /// </summary>
      public void UpdateAllAndCommit(IEnumerable<ConfigurationEntry> configurations)
      {
        SaveConfigurationsOrdered(myContextBoundStore, configurations, myConverter);
        myStoreInTransaction.CommitTransaction();
        myOnCommit(myContextBoundStore);
      }
    }
  }
}
