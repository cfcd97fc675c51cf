/*
 * Publishes the stored profiling configurations, the templates and whether attach is possible to
 * the host model, recomputing them whenever the OS-and-runtime value changes. It also keeps the
 * host's active run and attach selections in two-way sync with the store's selected maps. The
 * constructor wires all of these bindings once for the component lifetime. Each time the host
 * shows an edit dialog, BuildDialog fills a dialog-scoped entry list from a store transaction and
 * answers the dialog's add, clone, remove, move and save requests against both the list and the
 * transaction. Only Save commits that transaction.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Collections.Viewable;
using JetBrains.Common.Util;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Core;
using JetBrains.DataFlow;
using JetBrains.DotTrace.Ide.Rider.ShellComponents;
using JetBrains.IDE.UI;
using JetBrains.IDE.UI.Extensions;
using JetBrains.Lifetimes;
using JetBrains.DotTrace.Ide.Rider.ProfilingConfigurations;
using JetBrains.Profiler.Configurations;
using JetBrains.ProjectModel;
using JetBrains.Rider.Model;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local.ProfilingConfigurations
{
  [SolutionComponent]
  public class RiderProfileConfigurations
  {
    /// <summary>
    /// Turns template icon ids into host-side icons for every view built here.
    /// </summary>
    private readonly IconHostBase myIconHost;
    private readonly ILogger myLogger = Logger.GetLogger<RiderProfileConfigurations>();

    public RiderProfileConfigurations(Lifetime lifetime, RiderDotTraceHost riderHost, IconHostBase iconHost,
      ConfigurationStoreManager storeManager)
    {
      using var cookie = myLogger.StopwatchCookie("ctor");
      myIconHost = iconHost;

      var host = riderHost.RdHost;
      
      // The provider lets derived lists recompute on change; the sink holds the latest value so a
      // dialog can read it synchronously when it opens.
      var osAndRuntimeProvider = host.OsAndRuntime.ToDataProvider(lifetime);
      var osAndRuntimeSink = osAndRuntimeProvider.ToSink(lifetime);

      // Run and attach lists are filtered separately because one configuration can be usable for
      // one action and not the other on the same OS.
      FilterAndMapToView(storeManager.AllConfigurations, ProfilingAction.Run, osAndRuntimeProvider)
        .BindToRd(lifetime, host.AllProfileConfigurations);

      FilterAndMapToView(storeManager.AllConfigurations, ProfilingAction.Attach, osAndRuntimeProvider)
        .BindToRd(lifetime, host.AllAttachConfigurations);

      FilterTemplates(osAndRuntimeProvider).BindToRd(lifetime, host.AllTemplates,
        l => l.Select(entry => entry.ToView(iconHost)).ToList());

      BindSelectedProfileConfiguration(lifetime, storeManager, osAndRuntimeProvider, host);

      BindSelectedAttachConfiguration(lifetime, storeManager, host);

      IsAttachPossible(osAndRuntimeProvider).BindToRd(lifetime, host.IsAttachPossible);

      // Each dialog gets its own lifetime, which also scopes the store transaction. The
      // preselected id comes from the active run or attach property, depending on the dialog's
      // action.
      host.EditConfigurationsDialog.ViewNotNull(lifetime, (dialogLifetime, dialog) =>
      {
        var selectedId = dialog.ProfileAction == ProfilingAction.Run
          ? host.ActiveProfileConfiguration.Maybe
          : host.ActiveAttachConfiguration.Maybe;

        BuildDialog(dialogLifetime, dialog, selectedId, osAndRuntimeSink.Value, storeManager.CreateTransaction(dialogLifetime));
      });
    }


    /// <summary>
    /// Null OS-and-runtime gives false; otherwise attach needs an attach action root with at least
    /// one child node.
    /// </summary>
    private static IDataProvider<bool> IsAttachPossible(IDataProvider<OsAndRuntime> osAndRuntimeProvider)
    {
      return osAndRuntimeProvider.Transform(osAndRuntime =>
      {
        if (osAndRuntime == null) return false;
        var actionRoot = osAndRuntime.Os.GetActionRoot(ProfilingAction.Attach);
        return actionRoot != null && !(actionRoot.Children.IsNullOrEmpty());
      });
    }

    private static void BindSelectedProfileConfiguration(Lifetime lifetime, ConfigurationStoreManager storeManager,
      IDataProvider<OsAndRuntime> osAndRuntimeProvider, DotTraceHost host)
    {

      // Each new OS-and-runtime value ends the previous binding lifetime, so the active profile
      // property is rebound to the map entry for the new runtime. A null value falls back to
      // Runtime.None.
      osAndRuntimeProvider.Subscribe(lifetime, (osAndRuntimeLifetime, osAndRuntime) =>
      {
        var runtime = osAndRuntime?.Runtime ?? Runtime.None;
        var selectedProfiles = storeManager.SelectedMapProfile;
        BindActivePropertyToSelectedMap(osAndRuntimeLifetime, host.ActiveProfileConfiguration, selectedProfiles,
          runtime);
      });
    }

    private static void BindSelectedAttachConfiguration(Lifetime lifetime, ConfigurationStoreManager storeManager,
      DotTraceHost host)
    {
      // Attach selections are keyed on Runtime.Undefined, so a single entry is used whatever the
      // current runtime, and it is bound only once.
      var runtime = Runtime.Undefined;
      var selectedAttaches = storeManager.SelectedAttachProfile;

      BindActivePropertyToSelectedMap(lifetime, host.ActiveAttachConfiguration, selectedAttaches, runtime);
    }

    /// <summary>
    /// Syncs both ways: the property takes the map's value at once and after every Updated event,
    /// and each property change is written back to the map under the same runtime key.
    /// </summary>
    private static void BindActivePropertyToSelectedMap(Lifetime lifetime,
      IViewableProperty<ConfigurationId> hostActiveConfiguration, SelectedConfigurations selectedMap, Runtime runtime)
    {
      var initialId = selectedMap.Get(runtime);
      hostActiveConfiguration.Value = initialId;

      selectedMap.Updated.Subscribe(lifetime, () =>
      {
        var newId = selectedMap.Get(runtime);
        hostActiveConfiguration.Value = newId;
      });

      hostActiveConfiguration.Advise(lifetime, newId => selectedMap.Set(runtime, newId));
    }

    /// <summary>
    /// Unlike ToView, this view has a Name property that stays live, so renames in the editor can
    /// flow into it while the entry is selected.
    /// </summary>
    private LiveConfigurationView ToLiveView(ConfigurationEntry entry, bool isAvailable)
    {
      var view = new LiveConfigurationView(entry.ConfigurationId,
         myIconHost.Transform(Templates.FirstOrDefault(entry.TemplateId).IconId), isAvailable);
      view.Name.Value = entry.Name.Value;
      return view;
    }
    
    private ConfigurationView ToView(ConfigurationEntry entry, bool isAvailable)
    {
      return new ConfigurationView(entry.ConfigurationId, entry.Name.Value,
         myIconHost.Transform(Templates.FirstOrDefault(entry.TemplateId).IconId), isAvailable);
    }

    private void BuildDialog(Lifetime lifetime, EditConfigurationsDialog dialog, JetBrains.Core.Maybe<ConfigurationId> preselectedId,
      OsAndRuntime osAndRuntime, ConfigurationStoreManager.Transaction storeInTransaction)
    {
      // The list lives only as long as the dialog and is mirrored into dialog.Configurations.
      // Availability is judged against OS, runtime and the dialog's action.
      var configurations = new ListEvents<ConfigurationEntry>(lifetime, "DialogConfigurations");
      configurations.BindToRdList(lifetime, dialog.Configurations,
        entry => ToLiveView(entry, AvailableInOsAndRuntimeAndAction(entry, osAndRuntime, dialog.ProfileAction)));
      // Entries are admitted by OS alone, so entries unusable for this action still appear and get
      // the unavailable warning in the editor.
      var toAdd = storeInTransaction.AllConfigurations()
        .Where(entry => AvailableInOs(entry, osAndRuntime?.Os));
      configurations.AddRange(toAdd);

      if (preselectedId.HasValue)
        dialog.SelectedId.Value = preselectedId.Value!;

      var selectedId = dialog.SelectedId;
      var selectedView = dialog.SelectedView;

      // Each id change ends the previous viewLifetime, which stops the name flow into the
      // previously selected live view. A null id or an empty list clears the editor. An id that
      // matches no entry, such as a preselected one filtered out by OS, shows the first entry
      // instead.
      selectedId.View(lifetime, (viewLifetime, configId) =>
      {
        if (configId == null || configurations.IsEmpty())
        {
          selectedView.Value = null;
          return;
        }

        var configuration = configurations.FirstOrDefault(c => c.ConfigurationId.Equals(configId));
        if (configuration.IsDefault())
          configuration = configurations.First();

        var template = Templates.FirstOrDefault(configuration.TemplateId);
        var root = template.NodeType.FirstNodeOfType();

        // First throws if no live view matches, so this depends on BindToRdList having mirrored
        // every entry.
        var liveView = dialog.Configurations.First(v => v.Id.Equals(configuration.ConfigurationId));
        configuration.Name.FlowIntoRd(viewLifetime, liveView.Name);
        var unavailableWarning = liveView.IsAvailable
          ? null
          : UIBuilder.GetConfigurationUnavailableText(dialog.ProfileAction);
        
        selectedView.Value = UIBuilder.BuildEditorBeControl(viewLifetime, root, configuration, unavailableWarning, myIconHost);
      });

      // A new entry from the template goes into the transaction, is appended at the end of the
      // list and becomes selected.
      dialog.Add.Advise(lifetime, templateId =>
      {
        var newConfiguration = CreateConfiguration(templateId);
        storeInTransaction.AddConfiguration(newConfiguration.ConfigurationId, newConfiguration);
        AddToList(configurations, selectedId, newConfiguration, selectedView);
      });

      // The clone is inserted directly after its source entry.
      dialog.Clone.Advise(lifetime, configId =>
      {
        var index = configurations.IndexWhere(c => c.ConfigurationId.Equals(configId));
        var newConfiguration = CloneConfiguration(configurations[index]);
        storeInTransaction.AddConfiguration(newConfiguration.ConfigurationId, newConfiguration);
        AddToList(configurations, selectedId, newConfiguration, selectedView, index+1);
      });

      dialog.Remove.Advise(lifetime, configId =>
      {
        storeInTransaction.RemoveConfiguration(configId!);
        RemoveFromList(configurations, selectedId, configId!);
      });

      // An unknown id throws, but moving past either end is ignored. For example, an offset of -1
      // at index 0 gives -1 and nothing changes. Otherwise the selection follows the moved entry.
      dialog.Move.Advise(lifetime, args =>
      {
        var oldIndex = configurations.IndexWhere(e => e.ConfigurationId.Equals(args.Id));
        if (oldIndex < 0)
          throw new KeyNotFoundException();

        var newIndex = oldIndex + args.Offset;
        if (newIndex < 0 || newIndex >= configurations.Count)
          return; //Not throwing

        RdSwap(configurations, oldIndex, newIndex);

        selectedId.Value = configurations[newIndex].ConfigurationId;
      });

      // The current list order and entries are handed to the transaction and committed. Until this
      // point, add and remove only touched the transaction.
      dialog.Save.Advise(lifetime, () =>
      {
        storeInTransaction.UpdateAllAndCommit(configurations);
      });
    }

    /// <summary>
    /// Swaps two entries using list events. For [A,B,C] with old index 0 and new index 2: removing
    /// index 2 gives [A,B], setting index 0 to C gives [C,B], and inserting A at 2 gives [C,B,A].
    /// Removing at the larger index first leaves the smaller index valid.
    /// </summary>
    private static void RdSwap<T>(ListEvents<T> list, int oldIndex, int newIndex)
    {
      if (oldIndex == newIndex)
        return;
      var minIndex = Math.Min(oldIndex, newIndex);
      var maxIndex = Math.Max(oldIndex, newIndex);
      var elementMin = list[minIndex];
      var elementMax = list[maxIndex];
      list.RemoveAt(maxIndex);
      list[minIndex] = elementMax;
      list.Insert(maxIndex, elementMin);
    }

    /// <summary>
    /// The next selection is the following entry, or the previous one when the removed entry is
    /// last, or null when it was the only one. For [A,B,C], removing C selects B and removing A
    /// selects B. It is picked before RemoveAt because the index refers to the list before removal.
    /// </summary>
    private static void RemoveFromList(ListEvents<ConfigurationEntry> configurations,
      IViewableProperty<ConfigurationId> selectedId, ConfigurationId configId)
    {
      var index = configurations.IndexWhere(e => e.ConfigurationId.Equals(configId));
      var newSelected = configurations.Count == 1
        ? default(ConfigurationEntry?)
        : index == configurations.Count - 1 ? configurations[index - 1] : configurations[index + 1];
      configurations.RemoveAt(index);
      selectedId.Value = newSelected?.ConfigurationId ?? null;
    }

    /// <summary>
    /// With no index given, the entry is appended. After the selection changes, focus goes to the
    /// first text box in the current editor control, if there is one.
    /// </summary>
    private static void AddToList(ListEvents<ConfigurationEntry> dialogConfigurations,
      IViewableProperty<ConfigurationId> selectedId, ConfigurationEntry newConfiguration,
      IViewableProperty<BeControl?> view,
      int? index = null)
    {
      index ??= dialogConfigurations.Count;
      dialogConfigurations.Insert(index.Value, newConfiguration);
      selectedId.Value = newConfiguration.ConfigurationId;
      var focusOn = view.Value?.Descendants<BeTextBox>().FirstOrDefault();
      if (focusOn != null)
        focusOn.Focus.Fire(Unit.Instance);
    }

    /// <summary>
    /// A fresh GUID keeps ids unique. The name is kept unchanged, so the source and the clone share
    /// a name.
    /// </summary>
    private static ConfigurationEntry CloneConfiguration(ConfigurationEntry current)
    {
      var id = Guid.NewGuid();
      var clone = new ConfigurationEntry(current.TemplateId.Id, id,
        current.Name.Value,
        current.Configuration.Clone());
      return clone;
    }

    /// <summary>
    /// First throws when the template id is unknown.
    /// </summary>
    private static ConfigurationEntry CreateConfiguration(TemplateId templateId)
    {
      var template = Templates.First(templateId);
      return ConfigurationsStore.CreateConfigurationFromTemplate(template, Guid.NewGuid());
    }


    /// <summary>
    /// Keeps the templates whose node type occurs under the OS root, or under the general root when
    /// the OS-and-runtime value is null. A null root yields no templates.
    /// </summary>
    private static IDataProvider<IEnumerable<TemplateEntry>> FilterTemplates(
      IDataProvider<OsAndRuntime> osAndRuntimeProvider)
    {
      return osAndRuntimeProvider.Transform(osAndRuntime =>
      {
        var osRoot = osAndRuntime == null ? Requests.GetRoot() : Requests.GetOsRoot(osAndRuntime.Os);
        if (osRoot != null)
          return Templates.All.Where(t => osRoot.FirstNodeOfType(t.NodeType) != null);
        return Enumerable.Empty<TemplateEntry>();
      });
    }

    /// <summary>
    /// Recomputes when either the stored list or the OS-and-runtime value changes. Membership
    /// depends on OS and action; the availability flag also checks the runtime.
    /// </summary>
    private IDataProvider<List<ConfigurationView>> FilterAndMapToView(
      IDataProvider<ImmutableList<ConfigurationEntry>> allConfigurations,
      ProfilingAction action,
      IDataProvider<OsAndRuntime> osAndRuntimeProvider)
    {
      return allConfigurations.Combine(osAndRuntimeProvider, (all, osAndRuntime) => all
        .Where(entry => AvailableInOsAndAction(entry, osAndRuntime?.Os, action))
        .Select(entry => ToView(entry, AvailableInOsAndRuntimeAndAction(entry, osAndRuntime, action)))
        .ToList());
      
    }

    /// <summary>
    /// A null OS keeps every entry. An OS with no root for this action excludes every entry.
    /// </summary>
    private static bool AvailableInOsAndAction(ConfigurationEntry configuration, [CanBeNull] Os? os,
      ProfilingAction action)
    {
      if (os == null)
        return true;

      var template = Templates.FirstOrDefault(configuration.TemplateId);

      var actionRoot = os.Value.GetActionRoot(action);
      if (actionRoot == null)
        return false;

      var suitableNode = actionRoot.FirstNodeOfType(template.NodeType);
      return suitableNode != null;
    }

    /// <summary>
    /// Same test as AvailableInOsAndAction, but against the OS root instead of an action root.
    /// </summary>
    private static bool AvailableInOs(ConfigurationEntry configuration, [CanBeNull] Os? os)
    {
      if (os == null)
        return true;

      var template = Templates.FirstOrDefault(configuration.TemplateId);

      var osRoot = os.Value.GetOsRoot();

      if (osRoot == null)
        return false;
      var suitableNode = osRoot.FirstNodeOfType(template.NodeType);
      return suitableNode != null;
    }

    /// <summary>
    /// Null keeps the entry available. Otherwise the runtimes listed for the template's node under
    /// the action root must include the current runtime, or Runtime.Undefined, which matches any
    /// runtime.
    /// </summary>
    private static bool AvailableInOsAndRuntimeAndAction(ConfigurationEntry configuration, [CanBeNull] OsAndRuntime osAndRuntime,
      ProfilingAction action)
    {
      if (osAndRuntime == null)
        return true;

      var template = Templates.FirstOrDefault(configuration.TemplateId);

      var actionRoot = osAndRuntime.Os.GetActionRoot(action);
      if (actionRoot == null)
        return false;

      var runtimes = Requests.GetRuntimes(actionRoot, template.NodeType);
      return runtimes.Contains(Runtime.Undefined) || runtimes.Contains(osAndRuntime.Runtime);
    }
  }
}
