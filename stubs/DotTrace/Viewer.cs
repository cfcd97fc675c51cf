// Stand-in for dotTrace's snapshot viewer (JetBrains.DotTrace.DataStructures.*, JetBrains.DotTrace.Features.*,
// JetBrains.DotTrace.DalInterface.*, JetBrains.Common.Util.SignatureTree): opening a snapshot that the profiler wrote
// builds a container of the [SnapshotComponent]s with the viewer's own parts over the snapshot's functions (the frames
// of its sampled call stacks): the namespace tree of the functions by their full names, their navigation info, and the
// call tree's commands (navigating selects a function). The viewer's windows are not here: what they show is printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.Components;
using JetBrains.Application.DataContext;
using JetBrains.Application.Environment;
using JetBrains.Common.Util;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Common.Util.Metadata;
using JetBrains.Common.Util.Metadata.Navigation;
using JetBrains.Common.Util.SignatureTree;
using JetBrains.DotTrace.DalInterface.Zones;
using JetBrains.DotTrace.DataStructures.Filters;
using JetBrains.DotTrace.DataStructures.Other;
using JetBrains.DotTrace.DataStructures.Processing;
using JetBrains.DotTrace.Features.ConverterComponents.Local;
using JetBrains.DotTrace.Features.SnapshotComponents.Local.Common.Filters;
using JetBrains.DotTrace.DataStructures.Snapshot;
using JetBrains.DotTrace.DataStructures.ViewModelSharedInterfaces;
using JetBrains.DotTrace.Features.NamespaceTree;
using JetBrains.DotTrace.Features.SnapshotSelector.Selectors.DalAdapters;
using JetBrains.DotTrace.Features.Timeline.Filtration.ModelDescriptor;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Snapshot;
using JetBrains.Profiler.Snapshot.Storage;
using JetBrains.Util;

namespace JetBrains.Common.Util
{
  /// <summary>Gives a value for a lifetime.</summary>
  public interface IAccessor<out T>
  {
    T Get(Lifetime lifetime);
  }

  public interface IDataContainer<out T>
  {
    T Data { get; }
  }
}

namespace JetBrains.Common.Util.SignatureTree
{
  /// <summary>A namespace, type or function of the snapshot, by the parts of its full name.</summary>
  public interface INamespaceTreeNode
  {
    string Name { get; }
    bool IsLeaf { get; }
    IEnumerable<INamespaceTreeNode> Children { get; }
    /// <summary>The function of a leaf.</summary>
    FunctionUIDm GetFuid();
  }

  public interface ISnapshotNamespaceTree
  {
    /// <summary>The tree's root, the global namespace.</summary>
    INamespaceTreeNode Root { get; }

    /// <summary>The nodes with the full name ("Ns.Type" for a type, "Ns.Type.Method" for each overload of a method).</summary>
    IEnumerable<INamespaceTreeNode> GetNodes(string fullName);
  }
}

namespace JetBrains.DotTrace.Features.NamespaceTree
{
  public interface INamespaceTreeBuildingManager
  {
    void ExecuteWithNamespaceTree(Action<ISnapshotNamespaceTree> action);
  }
}

namespace JetBrains.DotTrace.Features.SnapshotSelector.Selectors.DalAdapters
{
  public interface INavigationInfoProviderMerged
  {
    CallTreeNavigationInfo GetNavigationInfo(FunctionUIDm fuid);
  }
}

namespace JetBrains.DotTrace.DalInterface.Zones
{
  [ZoneDefinition] public interface ITimelineSnapshotZone : IZone { }
}

namespace JetBrains.DotTrace.Common.DalInterface.Zones
{
  [ZoneDefinition] public interface ISnapshotFeaturesZone : IZone { }
}

namespace JetBrains.DotTrace.DataStructures.Other
{
  public enum SnapshotOpeningScenario { Unknown, SingleClick, DoubleClick, RestoreSnapshotsList, SnapshotListItem, FromTraceTreeSearch, Opening, Reprocessing }
}

namespace JetBrains.DotTrace.DataStructures.Snapshot
{
  /// <summary>Marks the classes that the container of an opened snapshot creates.</summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class SnapshotComponentAttribute : Attribute { }
}

namespace JetBrains.DotTrace.DataStructures.Filters
{
  /// <summary>Filters of which one is on at a time.</summary>
  public sealed class FilterRadioGroup
  {
    public FilterRadioGroup(string name, params string[] filters)
    {
      Name = name;
      Filters = filters;
    }

    public string Name { get; }
    public IReadOnlyList<string> Filters { get; }
  }
}

namespace JetBrains.DotTrace.Features.SnapshotComponents.Local.Common.Filters
{
  /// <summary>What the snapshot's times are of (the analysis subject filter group).</summary>
  public abstract class AnalysisSubjectContainer : IAnalysisSubjectContainer
  {
    public abstract FilterRadioGroup AnalysisSubjectGroup { get; }
  }
}

namespace JetBrains.DotTrace.Features.Timeline.Filtration.ModelDescriptor
{
  /// <summary>The filters of a timeline snapshot.</summary>
  public sealed class FiltrationModelDescriptor
  {
    public FilterRadioGroup AnalysisSubjectGroup { get; } = new FilterRadioGroup("Analysis subject", "Time", "Memory allocation");
  }
}

namespace JetBrains.DotTrace.DataStructures.Navigation
{
  /// <summary>Navigates from a function of the snapshot to its code.</summary>
  public interface INavigateToCode
  {
    bool CanNavigate(FunctionUIDm fuid);
    void Navigate(FunctionUIDm fuid, bool transferFocus);
    void NavigateToSingleMatchSilently(FunctionUIDm fuid);
  }

  public static class NavigateToCodeHelpers
  {
    /// <summary>A native function has no code in the solution.</summary>
    public static bool CanNavigate(FunctionUIDm fuid) => !fuid.IsNative;
  }
}

namespace JetBrains.DotTrace.DataStructures.ViewModelSharedInterfaces
{
  using JetBrains.DotTrace.Features.Remoting.Interfaces;

  /// <summary>The container of the snapshot shown now.</summary>
  public interface IActiveSnapshotComponentTracker
  {
    IDataProvider<IComponentContainer> Provider { get; }
    IComponentContainer Value { get; }
    void SetContainer(IDataProvider<ContainerBuildResult> source);
    void SetNull();
  }

  public interface ICallTreeCommandsExecutor
  {
    /// <summary>Selects the function in the call tree.</summary>
    void Navigate(FunctionUIDm fuid);
  }
}

namespace JetBrains.DotTrace.DataStructures.CallTree.Actions
{
  /// <summary>The function selected in the call tree.</summary>
  public sealed class CurrentSelection
  {
    public CurrentSelection(FunctionUIDm? selectedUid) { SelectedUid = selectedUid; }

    public FunctionUIDm? SelectedUid { get; }
  }

  /// <summary>What a double click or Enter on a call tree node does.</summary>
  public interface IDoubleClickAndEnterLogic
  {
    bool ShowActionInMenu { get; }
    string GetActionText(CurrentSelection selection);
    bool Available(CurrentSelection selection, ViewModelSharedInterfaces.ICallTreeCommandsExecutor commandExecutor, bool relativeToSelection);
    void Execute(IDataContext context);
  }

  public static class CallTreeSelectionEx
  {
    /// <summary>The function of the call tree's node selected in the context.</summary>
    public static CurrentSelection GetCurrentCallTreeSelection(this IDataContext context) =>
      new CurrentSelection(context.GetData(Backend.CallTreeDataConstants.SelectedFuid));
  }
}

namespace JetBrains.DotTrace.DataStructures
{
  using JetBrains.DotTrace.DataStructures.ViewModelSharedInterfaces;

  public static class DotTraceComponentsEx
  {
    /// <summary>A component of the context's level (the solution or the shell), else of the snapshot shown now.</summary>
    public static T TryGetDotTraceComponent<T>(this IDataContext context) where T : class =>
      context.TryGetComponent<T>() ?? context.TryGetComponent<IActiveSnapshotComponentTracker>()?.Value?.TryGetComponent<T>();

    public static T GetDotTraceComponent<T>(this IDataContext context) where T : class =>
      context.TryGetDotTraceComponent<T>() ?? throw new InvalidOperationException("No dotTrace component " + typeof(T).FullName);

    /// <summary>The viewer's data of that kind in the snapshot's container.</summary>
    public static T TryGetData<T>(this IComponentContainer container) where T : class => container.TryGetComponent<T>();
  }
}

namespace JetBrains.DotTrace.DataStructures.resources.DotTraceCore.ThemedIcons
{
  public static partial class DotTraceCoreThemedIcons
  {
    public sealed class TempStorage { public static readonly JetBrains.UI.Icons.IconId Id = new JetBrains.UI.Icons.IconId("DotTraceCore.TempStorage"); }
  }
}

namespace JetBrains.DotTrace.DalInterface.Timeline
{
  /// <summary>Counts why snapshots are opened (usage statistics, kept and sent nowhere).</summary>
  public interface ISnapshotStatistics
  {
    void RegisterOpenSnapshotReason(FileSystemPath path, string reason);
  }

  [JetBrains.Application.ShellComponent]
  public class SnapshotStatistics : ISnapshotStatistics
  {
    public Dictionary<string, int> OpenReasons { get; } = new Dictionary<string, int>();

    public void RegisterOpenSnapshotReason(FileSystemPath path, string reason) =>
      OpenReasons[reason] = OpenReasons.TryGetValue(reason, out var count) ? count + 1 : 1;
  }
}

namespace JetBrains.DotTrace.Features.Remoting.Interfaces
{
  public enum ContainerResult { Success, UnsupportedFormat, ExceptionOccurred }

  public sealed class ContainerBuildResult
  {
    private readonly IComponentContainer myContainer;

    private readonly string myError;

    private ContainerBuildResult(ContainerResult result, IComponentContainer container, string error)
    {
      Result = result;
      myContainer = container;
      myError = error;
    }

    public static ContainerBuildResult Success(IComponentContainer container) => new ContainerBuildResult(ContainerResult.Success, container, null);
    public static ContainerBuildResult Error(ContainerResult result, string error = null) => new ContainerBuildResult(result, null, error);

    public ContainerResult Result { get; }
    public bool HasContainer => myContainer != null;
    public IComponentContainer GetContainerSafe() => myContainer;
    public bool HasError() => Result != ContainerResult.Success;
    public string GetErrorText(string suffix) => (Result == ContainerResult.UnsupportedFormat ? "The snapshot's format is not supported" : myError) + suffix;
  }

  public interface ISnapshotComponentContainerBuilder
  {
    bool IsSnapshotSignatureSupported(FileSystemPath path);
    IDataProvider<ContainerBuildResult> BuildSnapshotComponentContainer(Lifetime lifetime, FileSystemPath path, string presentableName,
      SnapshotOpeningScenario scenario, IComponentContainer parentContainer);
  }

  /// <summary>Opens a snapshot: reads its functions and makes its container, for the snapshot's lifetime.</summary>
  [JetBrains.Application.ShellComponent]
  public class SnapshotComponentContainerBuilder : ISnapshotComponentContainerBuilder
  {
    private readonly ShellPartCatalogSet myCatalog;

    private readonly JetBrains.Application.Threading.IShellLocks myLocks;

    public SnapshotComponentContainerBuilder(ShellPartCatalogSet catalog, JetBrains.Application.Threading.IShellLocks locks)
    {
      myCatalog = catalog;
      myLocks = locks;
    }

    public bool IsSnapshotSignatureSupported(FileSystemPath path) => ReadMagic(path) != null;

    private static uint? ReadMagic(FileSystemPath path)
    {
      try
      {
        using (var storage = SnapshotUtil.Open(path, FileShare.Read))
          return storage.Magic == SnapshotSections.PerformanceMagic || storage.Magic == SnapshotSections.TimelineMagic ? storage.Magic : (uint?) null;
      }
      catch (IOException)
      {
        return null;
      }
    }

    public IDataProvider<ContainerBuildResult> BuildSnapshotComponentContainer(Lifetime lifetime, FileSystemPath path, string presentableName,
      SnapshotOpeningScenario scenario, IComponentContainer parentContainer)
    {
      var magic = ReadMagic(path);
      if (magic == null) return DataProviders.CreateConst(ContainerBuildResult.Error(ContainerResult.UnsupportedFormat));
      if (magic == SnapshotSections.PerformanceMagic) return DataProviders.CreateConst(Build(lifetime, path, presentableName, parentContainer, false, null));
      // a timeline snapshot is processed first (its stacks read), in a container of its own that shows the processing
      var result = DataProviders.Create<ContainerBuildResult>(null);
      var processing = Lifetime.Define(lifetime, "Processing " + presentableName);
      var processor = new SnapshotProcessorComponent();
      var converter = new ComponentContainer(processing.Lifetime, "Processing " + presentableName, (ComponentContainer) parentContainer,
        myCatalog.TypesWith(typeof(SnapshotConvertorComponentAttribute)), myCatalog.OnCreated);
      converter.Register(processor);
      converter.Compose();
      result.Value = ContainerBuildResult.Success(converter);
      var pipe = processor.ProcessingPipe;
      System.Threading.Tasks.Task.Run(() =>
      {
        SnapshotFunctions functions = null;
        try
        {
          functions = new SnapshotFunctions(path);
          pipe.Messages.Add(new ProcessingMessage(ProcessingMessageLevel.Info,
            $"Read {functions.Stacks.Count} call stacks of {functions.Stacks.Select(stack => stack.Thread).Distinct().Count()} threads"));
          if (functions.Stacks.Count == 0) pipe.Messages.Add(new ProcessingMessage(ProcessingMessageLevel.Warning, "The snapshot has no samples"));
        }
        catch (Exception e) when (e is IOException || e is InvalidOperationException)
        {
          pipe.Messages.Add(new ProcessingMessage(ProcessingMessageLevel.Error, e.Message));
        }
        pipe.HasWarnings.Value = pipe.Messages.Any(message => message.Level == ProcessingMessageLevel.Warning);
        pipe.FinishedNoErrors.Value = functions != null;
        pipe.Progress.Value.Value = 100;
        pipe.Progress.State.Value = AsyncComputationState.Terminated;
        if (functions == null) return;
        pipe.ActivateDespiteWarnings.Subscribe(processing.Lifetime, activate =>
        {
          if (pipe.HasWarnings.Value && !activate) return;
          myLocks.Dispatcher.BeginInvoke(processing.Lifetime, "Show " + presentableName, () =>
          {
            processing.Terminate();
            result.Value = Build(lifetime, path, presentableName, parentContainer, true, functions);
          });
        });
      });
      return result;
    }

    private ContainerBuildResult Build(Lifetime lifetime, FileSystemPath path, string presentableName, IComponentContainer parentContainer, bool timeline,
      SnapshotFunctions functions)
    {
      try
      {
        var types = myCatalog.TypesWith(typeof(SnapshotComponentAttribute)).Where(type => timeline || !RequiresTimeline(type));
        var container = new ComponentContainer(lifetime, "Snapshot " + presentableName, (ComponentContainer) parentContainer, types, myCatalog.OnCreated);
        functions = functions ?? new SnapshotFunctions(path);
        container.Register(new CallTree(functions));
        container.Register(new NamespaceTreeBuildingManager(functions));
        container.Register(new NavigationInfoAccessor(functions));
        if (timeline) container.Register(new FiltrationModel());
        else container.Register(new NoAnalysisSubjects());
        CallTreeEngine.Register(container, lifetime, functions, !timeline);
        container.Compose();
        return ContainerBuildResult.Success(container);
      }
      catch (Exception e) when (e is IOException || e is InvalidOperationException)
      {
        return ContainerBuildResult.Error(ContainerResult.ExceptionOccurred, e.Message);
      }
    }

    /// <summary>A performance snapshot's times are of one subject.</summary>
    private sealed class NoAnalysisSubjects : IAnalysisSubjectContainer
    {
      public FilterRadioGroup AnalysisSubjectGroup => null;
    }

    /// <summary>Whether a zone marker over the type's namespace requires the timeline snapshots' zone.</summary>
    private static bool RequiresTimeline(Type type) =>
      type.Assembly.GetTypes().Any(marker => marker.GetCustomAttribute<ZoneMarkerAttribute>(false) != null &&
                                             (type.Namespace + ".").StartsWith(marker.Namespace + ".") &&
                                             typeof(IRequire<ITimelineSnapshotZone>).IsAssignableFrom(marker));

    private sealed class FiltrationModel : IDataContainer<FiltrationModelDescriptor>
    {
      public FiltrationModelDescriptor Data { get; } = new FiltrationModelDescriptor();
    }
  }

  /// <summary>The functions of a snapshot: the distinct frames of its sampled call stacks ("Module!Ns.Type.Method(...)",
  /// or the module alone for a native frame), and the stacks as the functions' ids, root first, with their thread and
  /// samples.</summary>
  internal sealed class SnapshotFunctions
  {
    private static readonly string[] ourSystemModules = { "System.", "Microsoft.", "mscorlib", "netstandard" };

    public SnapshotFunctions(FileSystemPath indexFile)
    {
      var frames = new List<string>();
      var ids = new Dictionary<string, int>();
      var stacks = new List<(int, int, int[])>();
      using (var storage = SnapshotUtil.Open(indexFile, FileShare.Read))
        foreach (var section in storage.Sections.Where(section => section.Type == SnapshotSections.CallStacks))
          using (var reader = section.GetReader())
            for (var count = reader.ReadInt32(); count > 0; count--)
            {
              var samples = reader.ReadInt32();
              var thread = reader.ReadInt32();
              var stack = new int[reader.ReadInt32()];
              for (var i = 0; i < stack.Length; i++)
              {
                var frame = reader.ReadString();
                if (!ids.TryGetValue(frame, out stack[i]))
                {
                  stack[i] = ids[frame] = frames.Count;
                  frames.Add(frame);
                }
              }
              stacks.Add((samples, thread, stack));
            }
      Frames = frames;
      Stacks = stacks;
    }

    public IReadOnlyList<string> Frames { get; }
    public IReadOnlyList<(int Samples, int Thread, int[] Frames)> Stacks { get; }

    public FunctionUIDm Fuid(int index) => new FunctionUIDm(index, !Frames[index].Contains("!"));

    public string Module(FunctionUIDm fuid) => Frames[fuid.Id].Split('!')[0];

    /// <summary>The method's ETW name without the module.</summary>
    public string Method(FunctionUIDm fuid) => fuid.IsNative ? null : Frames[fuid.Id].Substring(Frames[fuid.Id].IndexOf('!') + 1);

    /// <summary>A native function, or one of the framework's modules.</summary>
    public bool IsSystem(int index) => !Frames[index].Contains("!") || ourSystemModules.Any(prefix => Frames[index].StartsWith(prefix, StringComparison.Ordinal));
  }

  internal sealed class CallTree : ICallTreeCommandsExecutor
  {
    private readonly SnapshotFunctions myFunctions;

    public CallTree(SnapshotFunctions functions) { myFunctions = functions; }

    public FunctionUIDm? Selection { get; private set; }

    public void Navigate(FunctionUIDm fuid)
    {
      Selection = fuid;
      Console.WriteLine("Call tree: " + myFunctions.Frames[fuid.Id]);
    }
  }

  internal sealed class NavigationInfoAccessor : IAccessor<INavigationInfoProviderMerged>
  {
    private readonly SnapshotFunctions myFunctions;

    public NavigationInfoAccessor(SnapshotFunctions functions) { myFunctions = functions; }

    public INavigationInfoProviderMerged Get(Lifetime lifetime) => new Provider(myFunctions);

    private sealed class Provider : INavigationInfoProviderMerged
    {
      private readonly SnapshotFunctions myFunctions;

      public Provider(SnapshotFunctions functions) { myFunctions = functions; }

      public CallTreeNavigationInfo GetNavigationInfo(FunctionUIDm fuid) =>
        fuid.IsNative ? null : new CallTreeNavigationInfo(myFunctions.Module(fuid), myFunctions.Method(fuid));
    }
  }

  internal sealed class NamespaceTreeBuildingManager : INamespaceTreeBuildingManager
  {
    private readonly SnapshotFunctions myFunctions;

    public NamespaceTreeBuildingManager(SnapshotFunctions functions) { myFunctions = functions; }

    public void ExecuteWithNamespaceTree(Action<ISnapshotNamespaceTree> action)
    {
      var root = new Node("", null);
      for (var i = 0; i < myFunctions.Frames.Count; i++)
      {
        var fuid = myFunctions.Fuid(i);
        var method = myFunctions.Method(fuid);
        if (method == null) continue;
        var name = method.Split('(')[0];
        var dot = CallTreeNavigationInfo.MemberDot(name);
        var node = root;
        foreach (var part in name.Substring(0, Math.Max(dot, 0)).Split('.', '+').Where(part => part.Length > 0))
          node = node.Child(part);
        node.Children.Add(new Node(name.Substring(dot + 1), fuid));
      }
      action(new Tree(root));
    }

    private sealed class Node : INamespaceTreeNode
    {
      private readonly FunctionUIDm? myFuid;

      public Node(string name, FunctionUIDm? fuid)
      {
        Name = name;
        myFuid = fuid;
      }

      public string Name { get; }
      public bool IsLeaf => myFuid != null;
      public List<Node> Children { get; } = new List<Node>();
      IEnumerable<INamespaceTreeNode> INamespaceTreeNode.Children => Children;
      public FunctionUIDm GetFuid() => myFuid ?? throw new InvalidOperationException(Name + " is not a function");

      public Node Child(string name)
      {
        var child = Children.FirstOrDefault(c => c.Name == name && !c.IsLeaf);
        if (child == null) Children.Add(child = new Node(name, null));
        return child;
      }
    }

    private sealed class Tree : ISnapshotNamespaceTree
    {
      private readonly Node myRoot;

      public Tree(Node root) { myRoot = root; }

      public INamespaceTreeNode Root => myRoot;

      public IEnumerable<INamespaceTreeNode> GetNodes(string fullName)
      {
        var dot = CallTreeNavigationInfo.MemberDot(fullName);
        var node = myRoot;
        foreach (var part in fullName.Substring(0, Math.Max(dot, 0)).Split('.', '+').Where(part => part.Length > 0))
        {
          node = node.Children.FirstOrDefault(c => c.Name == part && !c.IsLeaf);
          if (node == null) return Enumerable.Empty<INamespaceTreeNode>();
        }
        return node.Children.Where(c => c.Name == fullName.Substring(dot + 1));
      }
    }
  }
}

namespace JetBrains.Common.Util.DataPipes
{
  using System.Linq.Expressions;
  using JetBrains.Application.Settings;

  public static class SettingsDataPipesEx
  {
    /// <summary>The entry's value, told anew at each change.</summary>
    public static IDataProvider<TEntryValue> GetValueProvider<TKeyClass, TEntryValue>(this IContextBoundSettingsStoreLive settings, Lifetime lifetime,
      Expression<Func<TKeyClass, TEntryValue>> lambdaExpression) =>
      settings.GetValueProperty(lifetime, lambdaExpression).ToDataProvider();

    /// <summary>A controller holding the entry's value; a value set on it is written to the settings, and a live store's
    /// changes of the entry are set on it.</summary>
    public static IDataController<TEntryValue> GetValueController<TKeyClass, TEntryValue>(this IContextBoundSettingsStore settings, Lifetime lifetime,
      Expression<Func<TKeyClass, TEntryValue>> lambdaExpression)
    {
      var controller = DataProviders.Create(settings.GetValue(lambdaExpression));
      controller.Subscribe(lifetime, value => settings.SetValue(lambdaExpression, value));
      if (settings is IContextBoundSettingsStoreLive live)
        live.GetValueProperty(lifetime, lambdaExpression).Change.Advise(lifetime, change =>
        {
          if (!Equals(controller.Value, change.New)) controller.Value = change.New;
        });
      return controller;
    }
  }
}

namespace JetBrains.DotTrace.Features.Export
{
  using JetBrains.Application.UI.Controls.FileSystem;
  using JetBrains.DataFlow;

  /// <summary>Saves a snapshot's files under the name the user chooses in the save dialog.</summary>
  public static class ExportSnapshotLogic
  {
    public static bool Update(IDataContext context) => context.TryGetComponent<ICommonFileDialogs>() != null;

    /// <returns>the export's lifetime, ended when the copy is done; whether it failed; where the snapshot was saved (null when the dialog was cancelled)</returns>
    public static (Lifetime, IProperty<bool>, FileSystemPath) Execute(IDataContext context, FileSystemPath indexFile, string exportFileName, string title)
    {
      var target = context.GetComponent<ICommonFileDialogs>().SaveFile(title, exportFileName);
      var hasError = new Property<bool>("ExportSnapshot.HasError", false);
      var export = new LifetimeDefinition();
      if (target != null)
        try
        {
          target.Directory.CreateDirectory();
          SnapshotUtil.Copy(new JetBrains.Application.Progress.NullProgressIndicator(), indexFile, target);
        }
        catch (IOException e)
        {
          JetBrains.Util.Logging.Logger.GetLogger(typeof(ExportSnapshotLogic)).Warn(e, "Export failed");
          hasError.Value = true;
        }
      var lifetime = export.Lifetime;
      export.Terminate();
      return (lifetime, hasError, target);
    }
  }
}
