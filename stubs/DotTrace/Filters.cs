// Stand-in for dotTrace's filters panel (JetBrains.DotTrace.Features.Filtration, JetBrains.DotTrace.DataStructures.Filters):
// the panel builder asks its subclass for a view of each filter (the threads, picked by their ids; the call tree's subtree;
// a timeline's analysis subject) and of the panel; picking threads filters the stacks the call tree, the flame graph and
// the top methods are made of; the call tree's node selected is the call tree filter, which the top methods follow when
// asked to; the clear-all model resets them.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using JetBrains.Common.Util;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Common.Util.Units;
using JetBrains.DotTrace.DataStructures.Filters;
using JetBrains.Lifetimes;

namespace JetBrains.DotTrace.DataStructures.Filters
{
  public enum PresentationModelType { MethodFQN, Thread }

  public enum ThreadPresentation { ManagedThread, UnmanagedThread }

  /// <summary>How thread filters show their threads.</summary>
  public enum FilterPresentationMode { Default }

  /// <summary>What a filter's value shows: a method's name, or a thread's id and name.</summary>
  public sealed class FilterPresentationModel
  {
    public FilterPresentationModel(PresentationModelType type, string text, int id = 0, object flags = null, bool bFlag = false)
    {
      PresentationType = type;
      Text = text;
      Id = id;
      Flags = flags;
      BFlag = bFlag;
    }

    public PresentationModelType PresentationType { get; }
    public string Text { get; }
    public int Id { get; }
    public object Flags { get; }
    public bool BFlag { get; }

    public static FilterPresentationModel TextWithTooltip(string text) => new FilterPresentationModel(PresentationModelType.MethodFQN, text);

    public override string ToString() => Text;
  }
}

namespace JetBrains.Common.Util.Remoting
{
  public interface IRemotablePair<out T>
  {
    T Value { get; }
  }
}

namespace JetBrains.DotTrace.Features.Metadata
{
  /// <summary>Prints a function of the snapshot.</summary>
  public interface IMethodPrinter
  {
    string Print(JetBrains.Common.Util.Metadata.FunctionUIDm fuid);
  }
}

namespace JetBrains.DotTrace.Features.SnapshotSelector.Selectors.DalAdapters
{
  /// <summary>The metadata of the snapshot's modules.</summary>
  public interface IMetadataReaderMerged
  {
    IReadOnlyList<string> Modules { get; }
  }
}

namespace JetBrains.DotTrace.DataStructures.Other.Payloads
{
  /// <summary>Shows raw payloads (samples, of a millisecond each) as times.</summary>
  public sealed class RawPayloadPresenter
  {
    public string Present(long payload) => JetBrains.DotTrace.Features.Remoting.Interfaces.CallTreeNames.Ms(payload);
  }
}

namespace JetBrains.DotTrace.Features.SnapshotComponents.Local.Common.Filters
{
  public interface IAnalysisSubjectContainer
  {
    FilterRadioGroup AnalysisSubjectGroup { get; }
  }
}

namespace JetBrains.DotTrace.Features.Filtration
{
  using JetBrains.DotTrace.Features.Metadata;
  using JetBrains.DotTrace.Features.SnapshotSelector.Selectors.DalAdapters;
  using JetBrains.DotTrace.DataStructures.Other.Payloads;
  using AppliedFilters = JetBrains.DotTrace.Features.Filtration.InstantiatedFilters.InstantiatedFilters;
  using CallNode = JetBrains.DotTrace.Features.Remoting.Interfaces.CallNode;

  public interface ICacheProviderContainer<out T>
  {
    T Data { get; }
  }

  public sealed class ExpanderKey
  {
    internal ExpanderKey(string header) { Header = header; }

    public string Header { get; }
  }

  public static class ExpanderKeys
  {
    public static readonly ExpanderKey Threads = new ExpanderKey("Threads");
    public static readonly ExpanderKey CallTree = new ExpanderKey("Call Tree");
  }

  public static class ExpanderKeyCustomization
  {
    public static string Header(ExpanderKey key) => key.Header;
  }

  public static class FilterPresentationModelEx
  {
    /// <summary>A filter's name shown as a method's.</summary>
    public static FilterPresentationModel ToFilterPresentationModel(this string name) => new FilterPresentationModel(PresentationModelType.MethodFQN, name);
  }

  public static class EnumFilterModelBuilder
  {
    /// <summary>A thread's name as its filter shows it (a native thread's is its id alone).</summary>
    public static string ThreadShortName(string name, ThreadPresentation presentation, bool hasName) =>
      hasName || presentation == ThreadPresentation.ManagedThread ? name : "Native thread";
  }

  public sealed class FilterHeader
  {
    internal FilterHeader(string text, string pluralText, string tooltip)
    {
      Text = text;
      PluralText = pluralText;
      Tooltip = tooltip;
    }

    public string Text { get; }
    public string PluralText { get; }
    public string Tooltip { get; }
  }

  /// <summary>What a filter's value shows: its name, its payload and its share.</summary>
  public sealed class FilterValuePresentationModel
  {
    internal FilterValuePresentationModel(FilterPresentationModel name, string payload, Percents? percent)
    {
      Name = DataProviders.CreateConst(name);
      FormattedPayload = DataProviders.CreateConst(payload);
      Percent = DataProviders.CreateConst(percent);
    }

    public IDataProvider<FilterPresentationModel> Name { get; }
    public IDataProvider<string> FormattedPayload { get; }
    public IDataProvider<Percents?> Percent { get; }
  }

  public sealed class EnumFilterItemModel<TKey>
  {
    private readonly EnumFilterPanelModel<TKey> myPanel;
    private readonly TKey myKey;

    internal EnumFilterItemModel(EnumFilterPanelModel<TKey> panel, TKey key, FilterValuePresentationModel presentation)
    {
      myPanel = panel;
      myKey = key;
      PresentationModel = presentation;
    }

    public FilterValuePresentationModel PresentationModel { get; }
    public bool IsSelected => myPanel.SelectedKeys.Contains(myKey);

    /// <summary>Picks this value alone.</summary>
    public void SelectOne() => myPanel.SelectedKeys.Set(new[] { myKey });
  }

  /// <summary>The values picked of a filter (none: all).</summary>
  public sealed class SelectedKeys<TKey>
  {
    private readonly IDataController<IReadOnlyCollection<TKey>> myKeys;

    internal SelectedKeys(IDataController<IReadOnlyCollection<TKey>> keys) { myKeys = keys; }

    public IDataProvider<IReadOnlyCollection<TKey>> Provider => myKeys;
    public int Count => myKeys.Value.Count;
    public bool Contains(TKey key) => myKeys.Value.Contains(key);
    public void Set(IEnumerable<TKey> keys) => myKeys.Value = keys.ToList();
    public void Clear() => Set(new TKey[0]);
  }

  /// <summary>A filter of values of a kind (threads), its values ordered by their payload.</summary>
  public sealed class EnumFilterPanelModel<TKey>
  {
    private readonly Func<TKey, FilterValuePresentationModel> myPresent;

    internal EnumFilterPanelModel(FilterHeader header, IDataController<IReadOnlyCollection<TKey>> selected, IDataProvider<IList<TKey>> orderedKeys,
      Func<TKey, FilterValuePresentationModel> present)
    {
      Header = header;
      SelectedKeys = new SelectedKeys<TKey>(selected);
      OrderedKeys = orderedKeys;
      myPresent = present;
    }

    public FilterHeader Header { get; }
    public SelectedKeys<TKey> SelectedKeys { get; }
    public IDataProvider<IList<TKey>> OrderedKeys { get; }
    public IDataProvider<FilterPresentationModel> FilteredValuePresenter(TKey key) => myPresent(key).Name;
    public EnumFilterItemModel<TKey> ItemModelGenerator(TKey key) => new EnumFilterItemModel<TKey>(this, key, myPresent(key));
  }

  public sealed class FilterNameModel
  {
    internal FilterNameModel(string name, string tooltip)
    {
      Name = name;
      Tooltip = tooltip;
    }

    public string Name { get; }
    public string Tooltip { get; }
    public IDataProvider<string> FormattedPayload { get; } = DataProviders.Null<string>();
  }

  /// <summary>A filter that is on or off, one of a group.</summary>
  public sealed class FilterItem
  {
    private readonly IDataController<string> mySelected;

    internal FilterItem(string name, IDataController<string> selected)
    {
      NameModel = new FilterNameModel(name, name);
      mySelected = selected;
    }

    public FilterNameModel NameModel { get; }
    public IDataProvider<bool> IsSelected => mySelected.Transform(selected => selected == NameModel.Name);
    public void Select() => mySelected.Value = NameModel.Name;
  }

  /// <summary>What a timeline's times are of: one subject of the group at a time.</summary>
  public sealed class AnalysisSubjectsModel
  {
    private readonly IDataController<string> mySelected;

    internal AnalysisSubjectsModel(FilterRadioGroup group)
    {
      mySelected = DataProviders.Create(group.Filters.FirstOrDefault());
      Items = group.Filters.Select(filter => new FilterItem(filter, mySelected)).ToList();
      Tooltip = group.Name;
      HeaderProvider = mySelected;
      IsDefaultAnalysisSubject = mySelected.Transform(selected => selected == group.Filters.FirstOrDefault());
    }

    public IReadOnlyList<FilterItem> Items { get; }
    public bool IsEmpty => Items.Count == 0;
    public string Tooltip { get; }
    public IDataProvider<string> HeaderProvider { get; }
    public IDataProvider<bool> IsDefaultAnalysisSubject { get; }
  }

  /// <summary>The filter applied from the call tree (the node selected, its subtree), shown as a button that clears it.</summary>
  public sealed class ButtonWithIconModel
  {
    private readonly IDataController<CallNode> myNode;

    internal ButtonWithIconModel(IDataController<CallNode> node) { myNode = node; }

    public IDataProvider<bool> IsApplied => myNode.Transform(node => node != null);
    public IDataProvider<object> Content => myNode.Transform(node => (object) node?.NodeName);
    public IDataProvider<object> Tooltip => myNode.Transform(node => (object) (node == null ? "No call tree filter" : "Filtered by " + node.Name));
    public void Clear() => myNode.Value = null;
  }

  /// <summary>How many filters are applied, and the action that clears them all.</summary>
  public sealed class ClearFiltersModelBuilder
  {
    internal ClearFiltersModelBuilder(AppliedFilters filters)
    {
      NumberOfAppliedFilters = filters.SelectedThreads.Combine(filters.CallTreeNode, (threads, node) => (threads.Count > 0 ? 1 : 0) + (node != null ? 1 : 0));
      ClearAllActionProvider = DataProviders.CreateConst<Action>(() =>
      {
        filters.SelectedThreads.Value = new int[0];
        filters.CallTreeNode.Value = null;
      });
    }

    public IDataProvider<int> NumberOfAppliedFilters { get; }
    public IDataProvider<Action> ClearAllActionProvider { get; }
  }

  /// <summary>Builds the filters panel: a view of each filter, by the subclass, then the panel holding them.</summary>
  public abstract class FiltersPanelBuilder
  {
    private readonly FilterRadioGroup myAnalysisSubjectGroup;
    private readonly AppliedFilters myFilters;

    /// <summary>
    /// This stub keeps only the lifetime, the analysis subject group, the applied filters and the
    /// payload presenter; it ignores the method printer, the metadata, the snapshot kind, the
    /// thread filter mode and the customization, so none of them changes the panel it builds.
    /// </summary>
    protected FiltersPanelBuilder(DataPipeLifetime lifetime, IMethodPrinter methodPrinter, ICacheProviderContainer<IAccessor<IMetadataReaderMerged>> metadata,
      RawPayloadPresenter payloadPresenter, FilterRadioGroup analysisSubjectGroup, bool isPerformanceSnapshot, IDataContainer<FilterPresentationMode> threadFilterMode,
      object customization, AppliedFilters filters)
    {
      Lifetime = lifetime.Lifetime;
      myAnalysisSubjectGroup = analysisSubjectGroup;
      myFilters = filters;
      PayloadPresenter = payloadPresenter;
    }

    protected Lifetime Lifetime { get; }
    protected RawPayloadPresenter PayloadPresenter { get; }

    /// <summary>The panel: the analysis subject (of a timeline), the threads filter, the call tree's filter.</summary>
    public object Build()
    {
      var items = new ObservableCollection<object>();
      var subjects = BuildAnalysisSubjectsViewModel(myAnalysisSubjectGroup == null ? null : new AnalysisSubjectsModel(myAnalysisSubjectGroup));
      if (subjects != null)
      {
        items.Add(subjects);
        items.Add(BuildSeparator());
      }
      var threads = myFilters.Threads.Where(thread => myFilters.ShowNativeThreads() || !myFilters.NativeThreads.Contains(thread.Key))
        .Select(thread => new JetBrains.DotTrace.DataStructures.Other.WithPayload<JetBrains.Common.Timeline.EventLog.Interface.ThreadId>(
          new JetBrains.Common.Timeline.EventLog.Interface.ThreadId(thread.Key), thread.Value)).ToList();
      threads.Sort(myFilters.ThreadsOrder() ?? ((x, y) => y.Payload.CompareTo(x.Payload)));
      var total = myFilters.Threads.Values.Sum();
      items.Add(BuildEnumFilterViewModel(ExpanderKeys.Threads, new EnumFilterPanelModel<int>(new FilterHeader("Threads", "threads", "The threads whose calls are shown"),
        myFilters.SelectedThreads, DataProviders.CreateConst<IList<int>>(threads.Select(thread => thread.Value.Id).Take(EnumFilterTopElementsCount(ExpanderKeys.Threads)).ToList()),
        thread => new FilterValuePresentationModel(new FilterPresentationModel(PresentationModelType.Thread, "Thread #" + thread, thread, ThreadPresentation.ManagedThread, true),
          PayloadPresenter.Present(myFilters.Threads[thread]), new Percents(total == 0 ? 0 : Math.Round(100.0 * myFilters.Threads[thread] / total, 2))))));
      items.Add(BuildCallTreeFilterViewModel(new ButtonWithIconModel(myFilters.CallTreeNode)));
      return BuildPanelViewModel(items);
    }

    protected abstract object BuildAnalysisSubjectsViewModel(AnalysisSubjectsModel analysisSubjectsModel);
    protected abstract object BuildPanelViewModel(ObservableCollection<object> panelItemViewModels);
    protected abstract object BuildToggleFilterViewModel(FilterItem model);
    protected abstract int EnumFilterTopElementsCount(ExpanderKey filterExpanderKey);
    protected abstract object BuildEnumFilterViewModel<TKey>(ExpanderKey expanderKey, EnumFilterPanelModel<TKey> model);
    protected abstract object BuildCallTreeFilterViewModel(ButtonWithIconModel model);
    protected abstract object BuildSeparator();
    protected abstract object BuildYesNoFilterViewModel(EnumFilterPanelModel<bool> model);
  }
}
