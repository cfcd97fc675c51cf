// Stand-in for the parts of dotTrace's viewer around the call tree: the processing of a timeline snapshot before it
// opens (JetBrains.DotTrace.Features.ConverterComponents: its stacks read, with progress and messages, in a container of
// the [SnapshotConvertorComponent]s), the timeline's thread channels and their initial visibility, the viewer's actions
// (JetBrains.DotTrace.Features.Actions.*: a call tree node's "jump to source", the menus of the call tree, flame graph and
// top methods) and its icon packs and string table.
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.Common.Util.DataPipes;
using JetBrains.DataFlow;
using JetBrains.DotTrace.DataStructures.CallTree.Actions;
using JetBrains.DotTrace.DataStructures.Processing;
using JetBrains.DotTrace.DataStructures.ViewModelSharedInterfaces;
using JetBrains.Lifetimes;
using JetBrains.UI.Icons;

namespace JetBrains.DotTrace.DataStructures.Snapshot
{
  /// <summary>Marks the classes that the container of a snapshot being processed creates.</summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class SnapshotConvertorComponentAttribute : Attribute { }
}

namespace JetBrains.DotTrace.DataStructures.Processing
{
  public enum AsyncComputationState { Running, Terminated }

  public enum ProcessingMessageLevel { Info, Warning, Error }

  public sealed class ProcessingMessage
  {
    public ProcessingMessage(ProcessingMessageLevel level, string message)
    {
      Level = level;
      Message = message;
    }

    public ProcessingMessageLevel Level { get; }
    public string Message { get; }
  }

  public sealed class ProcessingProgress
  {
    public IDataController<AsyncComputationState> State { get; } = DataProviders.Create(AsyncComputationState.Running);
    /// <summary>Percents done.</summary>
    public IDataController<int> Value { get; } = DataProviders.Create(0);
  }

  /// <summary>The processing of a snapshot: its progress and messages; it ends with the snapshot shown, unless it failed,
  /// or warned and the user did not ask to show it anyway.</summary>
  public sealed class ProcessingPipe
  {
    public ProcessingProgress Progress { get; } = new ProcessingProgress();
    public ListEvents<ProcessingMessage> Messages { get; } = new ListEvents<ProcessingMessage>(Lifetime.Eternal, "ProcessingMessages");
    public IDataController<bool> ActivateDespiteWarnings { get; } = DataProviders.Create(false);
    public IDataController<bool> FinishedNoErrors { get; } = DataProviders.Create(false);
    public IDataController<bool> HasWarnings { get; } = DataProviders.Create(false);
  }
}

namespace JetBrains.DotTrace.Features.ConverterComponents.Local
{
  public sealed class SnapshotProcessorComponent
  {
    public ProcessingPipe ProcessingPipe { get; } = new ProcessingPipe();
  }
}

namespace JetBrains.Common.Timeline.EventLog.Interface
{
  public readonly struct ThreadId
  {
    public ThreadId(int id) { Id = id; }

    public int Id { get; }
  }
}

namespace JetBrains.DotTrace.Features.SnapshotComponents.Local.Common.Filters
{
  /// <summary>Which threads a timeline shows at first: the native ones only when asked.</summary>
  public abstract class DefaultInitialThreadsVisibility
  {
    public virtual IDataProvider<bool> ShowNativeThreads => DataProviders.False;
  }
}

namespace JetBrains.DotTrace.Features.SnapshotComponents.Local.Timeline.Model
{
  using JetBrains.Common.Timeline.EventLog.Interface;
  using JetBrains.DotTrace.DataStructures.Other;

  /// <summary>The order of a timeline's thread channels.</summary>
  public interface ITimelineChannelsModel
  {
    IDataProvider<Comparison<WithPayload<ThreadId>>> ComparisonProvider { get; }
  }

  /// <summary>The timeline's channels, in the order of thread ids.</summary>
  public class ChannelsContainer : ITimelineChannelsModel
  {
    public IDataProvider<Comparison<WithPayload<ThreadId>>> ComparisonProvider =>
      DataProviders.CreateConst<Comparison<WithPayload<ThreadId>>>((x, y) => x.Value.Id.CompareTo(y.Value.Id));
  }
}

namespace JetBrains.DotTrace.Features.Actions.CallTree
{
  using JetBrains.DotTrace.DataStructures;

  /// <summary>A double click or Enter on a call tree node: what the IDE's logic does with it (jump to the source).</summary>
  [Action("", "Jump to Source")]
  public class CallTreeDoubleClickAndEnterAction : IExecutableAction
  {
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var logic = context.TryGetDotTraceComponent<IDoubleClickAndEnterLogic>();
      var selection = context.GetCurrentCallTreeSelection();
      if (logic == null || selection.SelectedUid == null) return false;
      presentation.Text = logic.GetActionText(selection);
      return true;
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute) => context.GetDotTraceComponent<IDoubleClickAndEnterLogic>().Execute(context);
  }

  /// <summary>Back and forward through the call tree's selections: the call tree here keeps no history of them.</summary>
  [Action("", "Navigate Back")]
  public class CallTreeNavigateBackAction : IExecutableAction
  {
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate) => false;
    public void Execute(IDataContext context, DelegateExecute nextExecute) { }
  }

  [Action("", "Navigate Forward")]
  public class CallTreeNavigateForwardAction : IExecutableAction
  {
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate) => false;
    public void Execute(IDataContext context, DelegateExecute nextExecute) { }
  }

  [ActionGroup]
  public class CallTreeContextMenu : IAction
  {
    public CallTreeContextMenu(CallTreeDoubleClickAndEnterAction jump, CallTreeNavigateBackAction back, CallTreeNavigateForwardAction forward) { }
  }
}

namespace JetBrains.DotTrace.Features.Actions.Icicle
{
  using JetBrains.DotTrace.Features.Actions.CallTree;

  [Action("", "Navigate Back")]
  public class IcicleNavigateBackAction : CallTreeNavigateBackAction { }

  [ActionGroup]
  public class IcicleActionGroup : IAction
  {
    public IcicleActionGroup(CallTreeDoubleClickAndEnterAction jump, IcicleNavigateBackAction back) { }
  }
}

namespace JetBrains.DotTrace.Features.Actions.TopMethods
{
  using JetBrains.DotTrace.Features.Actions.CallTree;

  [ActionGroup]
  public class TopMethodsContextMenu : IAction
  {
    public TopMethodsContextMenu(CallTreeDoubleClickAndEnterAction jump) { }
  }
}

namespace JetBrains.DotTrace.DataStructures.resources.DotTraceCore.ThemedIcons
{
  public static partial class DotTraceCoreThemedIcons
  {
    public sealed class ProfilingNotAvailable { public static readonly IconId Id = new IconId("DotTraceCore.ProfilingNotAvailable"); }
    public sealed class Methods { public static readonly IconId Id = new IconId("DotTraceCore.Methods"); }
    public sealed class Linked { public static readonly IconId Id = new IconId("DotTraceCore.Linked"); }
    public sealed class NoSystemCode { public static readonly IconId Id = new IconId("DotTraceCore.NoSystemCode"); }
    public sealed class BackTraces { public static readonly IconId Id = new IconId("DotTraceCore.BackTraces"); }
    public sealed class ClearFilters { public static readonly IconId Id = new IconId("DotTraceCore.ClearFilters"); }
    public sealed class Checked { public static readonly IconId Id = new IconId("DotTraceCore.Checked"); }
  }
}

namespace JetBrains.DotTrace.DataStructures.resources.ToolWindow.ThemedIcons
{
  public static class ToolWindowThemedIcons
  {
    public sealed class FlameGraph { public static readonly IconId Id = new IconId("ToolWindow.FlameGraph"); }
  }
}

namespace JetBrains.DotTrace.DataStructures.resources.CallTree.ThemedIcons
{
  public static class CallTreeThemedIcons
  {
    public sealed class RecursionFoldable { public static readonly IconId Id = new IconId("CallTree.RecursionFoldable"); }
    public sealed class RecursionFolded { public static readonly IconId Id = new IconId("CallTree.RecursionFolded"); }
    public sealed class SystemFoldingFold { public static readonly IconId Id = new IconId("CallTree.SystemFoldingFold"); }
    public sealed class SystemFoldingUnfold { public static readonly IconId Id = new IconId("CallTree.SystemFoldingUnfold"); }
  }
}

namespace JetBrains.DotTrace.Features.Export
{
  /// <summary>Shows the progress of exporting snapshots.</summary>
  public interface IExportProgressSubmitter
  {
    void AddProgress(Lifetime lifetime, JetBrains.Application.Progress.IProgressIndicatorModel progress);
    bool CanAddProgress();
  }
}

namespace JetBrains.DotTrace.Features.ShellComponents.Local
{
  /// <summary>Shows an export's progress in the status bar (the standalone viewer's way).</summary>
  public class StatusBarExportProgressSubmitter : JetBrains.DotTrace.Features.Export.IExportProgressSubmitter
  {
    /// <summary>
    /// This stub only writes the task's name to the console; it shows nothing in the status bar and
    /// does not follow the progress or the lifetime after that call.
    /// </summary>
    public void AddProgress(Lifetime lifetime, JetBrains.Application.Progress.IProgressIndicatorModel progress) =>
      Console.WriteLine("Status bar: " + progress.TaskName);

    public bool CanAddProgress() => true;
  }
}

namespace JetBrains.Application.UI.Controls.GotoByName
{
  /// <summary>The "go to" popup's model: the items whose names match what the user types.</summary>
  public sealed class GotoByNameController
  {
    private readonly Func<string, IEnumerable<string>> mySearch;

    public GotoByNameController(Lifetime lifetime, Func<string, IEnumerable<string>> search) { mySearch = search; }

    public IReadOnlyList<string> Find(string text) => mySearch(text ?? "").ToList();
  }
}

namespace JetBrains.DotTrace.Features.Goto
{
  using JetBrains.Application.Components;
  using JetBrains.Application.Threading;
  using JetBrains.Application.UI.Controls.GotoByName;
  using JetBrains.Common.Util.SignatureTree;
  using JetBrains.DotTrace.Features.NamespaceTree;

  /// <summary>Makes the "go to snapshot method" popup's model.</summary>
  public abstract class GoToSnapshotControllerBuilderStub
  {
    public abstract GotoByNameController Create(Lifetime popupLifetime);
  }

  public static class GoToSnapshotMethodControllerBuilder
  {
    /// <summary>The functions of the snapshot shown now whose names hold the text.</summary>
    public static GotoByNameController Create(Lifetime popupLifetime, IComponentContainer container, IShellLocks locks) =>
      new GotoByNameController(popupLifetime, text =>
      {
        var snapshot = container.GetComponent<IActiveSnapshotComponentTracker>().Value;
        var names = new List<string>();
        snapshot?.TryGetComponent<INamespaceTreeBuildingManager>()?.ExecuteWithNamespaceTree(tree => Collect(tree.Root, "", names));
        return names.Where(name => name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).Distinct();
      });

    private static void Collect(INamespaceTreeNode node, string prefix, List<string> names)
    {
      foreach (var child in node.Children)
        if (child.IsLeaf) names.Add(prefix + child.Name);
        else Collect(child, prefix + child.Name + ".", names);
    }
  }
}

namespace JetBrains.DotTrace.Features.ShellComponents.Local
{
  using JetBrains.Application;
  using JetBrains.Application.UI.Controls.FileSystem;
  using JetBrains.Util;

  /// <summary>The file dialogs of the viewer, which start in the folder the user last chose a file in.</summary>
  [ShellComponent]
  public class PersistentPathDialogs
  {
    private readonly ICommonFileDialogs myDialogs;

    public PersistentPathDialogs(ICommonFileDialogs dialogs) { myDialogs = dialogs; }

    public FileSystemPath LastFolder { get; private set; }

    public IList<FileSystemPath> OpenFilesDialog(string title, ChooseFileType fileTypes)
    {
      var files = myDialogs.OpenFiles(title, fileTypes).ToList();
      if (files.Count > 0) LastFolder = files[0].Directory;
      return files;
    }
  }
}
