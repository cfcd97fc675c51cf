// The coverage plug-in's model with the Rider frontend, on a solution (its generated code is not here; written in the
// generators' style): the workspaces with the snapshot open in each (coverage tree, configuration, filters, search), the
// "Unit Tests Coverage" window, the IDE actions the frontend tells of, the editor's line markers with their covering tests,
// and the data constant of the frontend's coverage actions.
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Collections.Viewable;
using JetBrains.Core;
using JetBrains.Rd;
using JetBrains.Rd.Base;
using JetBrains.Rd.Impl;
using JetBrains.Rd.Tasks;
using JetBrains.Rd.Util;
using JetBrains.Serialization;

namespace JetBrains.Rider.Model
{
  /// <summary>
  /// Roots the coverage model on a solution. It holds workspaces keyed by string, the solution-wide
  /// coverage browser and the IDE actions notifier, and the constructor below registers each as a
  /// bindable child under a fixed name.
  /// </summary>
  public class VelriRoModel : RdExtBase
  {
    /// <summary>
    /// The concrete RdMap stays private and callers see it only as IViewableMap; its keys use the
    /// plain string serializers and its values the workspace's Read and Write.
    /// </summary>
    [NotNull] private readonly RdMap<string, RdVelriRoWorkspace> _Workspaces;
    [NotNull] public IViewableMap<string, RdVelriRoWorkspace> Workspaces => _Workspaces;
    [NotNull] public RdVelriRoSolutionCoverageBrowser SolutionCoverageBrowser { get; }
    [NotNull] public RdVelriRoIdeActionsNotifier IdeActionsNotifier { get; }

    private VelriRoModel([NotNull] RdMap<string, RdVelriRoWorkspace> workspaces, [NotNull] RdVelriRoSolutionCoverageBrowser solutionCoverageBrowser,
      [NotNull] RdVelriRoIdeActionsNotifier ideActionsNotifier)
    {
      _Workspaces = workspaces;
      SolutionCoverageBrowser = solutionCoverageBrowser;
      IdeActionsNotifier = ideActionsNotifier;
      // BindableChildren is the list Print walks here and binding walks in the base, so a part
      // held in a property but left out of this list would be neither bound nor printed.
      BindableChildren.Add(new KeyValuePair<string, object>("workspaces", _Workspaces));
      BindableChildren.Add(new KeyValuePair<string, object>("solutionCoverageBrowser", SolutionCoverageBrowser));
      BindableChildren.Add(new KeyValuePair<string, object>("ideActionsNotifier", IdeActionsNotifier));
    }
    /// <summary>
    /// Builds fresh, empty parts; within this code only GetVelriRoModel calls it, through the
    /// extension factory.
    /// </summary>
    internal VelriRoModel() : this(
      new RdMap<string, RdVelriRoWorkspace>(JetBrains.Rd.Impl.Serializers.ReadString, JetBrains.Rd.Impl.Serializers.WriteString, RdVelriRoWorkspace.Read, RdVelriRoWorkspace.Write),
      new RdVelriRoSolutionCoverageBrowser(),
      new RdVelriRoIdeActionsNotifier()
    ) {}

    /// <summary>
    /// A fixed constant. Nothing here derives it from the declared types, so changing them leaves
    /// it unchanged unless it is edited as well.
    /// </summary>
    protected override long SerializationHash => 7342211960391835647L;
    protected override Action<ISerializers> Register => RegisterDeclaredTypesSerializers;
    /// <summary>
    /// Registers just two types, the data constant and the line marker, both subclasses of external
    /// bases. Every other type here is handled by Read and Write delegates passed directly to the
    /// map, property, signal or call that carries it. The last line registers this method itself
    /// against the model's type.
    /// </summary>
    public static void RegisterDeclaredTypesSerializers(ISerializers serializers)
    {
      serializers.Register(RdVelriRoDataConstant.Read, RdVelriRoDataConstant.Write);
      serializers.Register(RdVelriRoLineMarkerModel.Read, RdVelriRoLineMarkerModel.Write);
      serializers.RegisterToplevelOnce(typeof(VelriRoModel), RegisterDeclaredTypesSerializers);
    }

    public override void Print(PrettyPrinter printer)
    {
      printer.Println("VelriRoModel (");
      using (printer.IndentCookie())
      {
        printer.Print("workspaces = "); _Workspaces.PrintEx(printer); printer.Println();
        printer.Print("solutionCoverageBrowser = "); SolutionCoverageBrowser.PrintEx(printer); printer.Println();
        printer.Print("ideActionsNotifier = "); IdeActionsNotifier.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
  }

  public static class SolutionVelriRoModelEx
  {
    /// <summary>
    /// Returns the extension stored on the solution under "velriRoModel" and runs the factory only
    /// when there is none yet, so callers on one solution share one model.
    /// </summary>
    public static VelriRoModel GetVelriRoModel(this Solution solution) => solution.GetOrCreateExtension("velriRoModel", () => new VelriRoModel());
  }

  /// <summary>A class of the model with children bound under it: the base of its entities.</summary>
  public abstract class RdVelriRoEntity : RdBindableBase
  {
    /// <summary>
    /// Registers child under name in BindableChildren and hands it back, so a constructor can store
    /// and register a part in one expression. The order of the Child calls fixes the order that
    /// WriteChildren and ReadChildren use.
    /// </summary>
    protected T Child<T>(string name, T child)
    {
      BindableChildren.Add(new KeyValuePair<string, object>(name, child));
      return child;
    }

    /// <summary>The ids of the children, in their order.</summary>
    protected static void WriteChildren(UnsafeWriter writer, RdVelriRoEntity value)
    {
      // Writes the entity's RdId, then each child's, with no count or names between them. The
      // reader recovers them only by position, which works because both ends build the same
      // children in the same order in their constructors. A child that is not IRdBindable makes
      // the cast throw.
      value.RdId.Write(writer);
      foreach (var child in value.BindableChildren) ((IRdBindable) child.Value).RdId.Write(writer);
    }

    protected static T ReadChildren<T>(UnsafeReader reader, T value) where T : RdVelriRoEntity
    {
      // Assigns the ids to a freshly constructed value in the order WriteChildren wrote them. A
      // workspace, for example, takes two ids: its own, then its snapshot property's.
      value.RdId = RdId.Read(reader);
      foreach (var child in value.BindableChildren) ((IRdBindable) child.Value).RdId = RdId.Read(reader);
      return value;
    }

    public override void Print(PrettyPrinter printer)
    {
      // Uses the runtime type's name, so each entity subclass prints as itself without overriding
      // Print; each child follows as key = value on its own indented line.
      printer.Println(GetType().Name + " (");
      using (printer.IndentCookie())
        foreach (var child in BindableChildren)
        {
          printer.Print(child.Key + " = "); child.Value.PrintEx(printer); printer.Println();
        }
      printer.Print(")");
    }
  }

  public sealed class RdVelriRoWorkspace : RdVelriRoEntity
  {
    private readonly RdProperty<RdVelriRoSnapshot> _Snapshot;
    [NotNull] public IViewableProperty<RdVelriRoSnapshot> Snapshot => _Snapshot;

    public RdVelriRoWorkspace()
    {
      // The snapshot property starts at null and uses nullable serializers, so a workspace may
      // hold no snapshot.
      _Snapshot = Child("snapshot", new RdProperty<RdVelriRoSnapshot>(RdVelriRoSnapshot.Read.NullableClass(), RdVelriRoSnapshot.Write.NullableClass(), null));
    }

    /// <summary>
    /// Rebuilds only the workspace shell and its ids; the snapshot's value is not read here.
    /// </summary>
    public static CtxReadDelegate<RdVelriRoWorkspace> Read = (ctx, reader) => ReadChildren(reader, new RdVelriRoWorkspace());
    public static CtxWriteDelegate<RdVelriRoWorkspace> Write = (ctx, writer, value) => WriteChildren(writer, value);
  }

  public sealed class RdVelriRoSnapshot : RdVelriRoEntity
  {
    [NotNull] public RdVelriRoCoverageTreeViewModel CoverageTree { get; }
    [NotNull] public RdVelriRoSnapshotConfigurationViewModel Configuration { get; }
    [NotNull] public RdVelriRoManualFilter ManualFilter { get; }
    [NotNull] public RdVelriRoTargetFrameworkFilter TargetFrameworkFilter { get; }
    [NotNull] public RdVelriRoCoverageTreeSearch Search { get; }

    public RdVelriRoSnapshot()
    {
      CoverageTree = Child("coverageTree", new RdVelriRoCoverageTreeViewModel());
      Configuration = Child("configuration", new RdVelriRoSnapshotConfigurationViewModel());
      ManualFilter = Child("manualFilter", new RdVelriRoManualFilter());
      TargetFrameworkFilter = Child("targetFrameworkFilter", new RdVelriRoTargetFrameworkFilter());
      Search = Child("search", new RdVelriRoCoverageTreeSearch());
    }

    /// <summary>The ids of the children's own children follow those of the children.</summary>
    public static CtxReadDelegate<RdVelriRoSnapshot> Read = (ctx, reader) =>
    {
      // Reads the snapshot's id and its five children's ids, then each child's id again, followed
      // by that child's own children. That is 6 + 10 + 3 + 3 + 8 + 4 = 34 ids, the sequence Write
      // produces. Each entity child's id is read twice and set to the same value both times.
      var value = ReadChildren(reader, new RdVelriRoSnapshot());
      ReadChildren(reader, value.CoverageTree);
      ReadChildren(reader, value.Configuration);
      ReadChildren(reader, value.ManualFilter);
      ReadChildren(reader, value.TargetFrameworkFilter);
      ReadChildren(reader, value.Search);
      return value;
    };
    public static CtxWriteDelegate<RdVelriRoSnapshot> Write = (ctx, writer, value) =>
    {
      // Makes the same six calls in the same order as Read; reordering them on one side alone
      // would assign ids to the wrong parts.
      WriteChildren(writer, value);
      WriteChildren(writer, value.CoverageTree);
      WriteChildren(writer, value.Configuration);
      WriteChildren(writer, value.ManualFilter);
      WriteChildren(writer, value.TargetFrameworkFilter);
      WriteChildren(writer, value.Search);
    };
  }

  public sealed class RdVelriRoCoverageTreeViewModel : RdVelriRoEntity
  {
    /// <summary>
    /// Kept private, so outside code can fire them through TreeStructureChanged, TreeDataChanged
    /// and Select but cannot advise them.
    /// </summary>
    private readonly RdSignal<Unit> _TreeStructureChanged, _TreeDataChanged;
    private readonly RdSignal<RdVelriRoCoverageTreeSelectArgs> _Select;
    [NotNull] public RdCall<Unit, RdVelriRoCoverageNode> GetRoot { get; }
    [NotNull] public RdCall<int, bool> HasChildren { get; }
    [NotNull] public RdCall<int, List<RdVelriRoCoverageNode>> GetChildren { get; }
    [NotNull] public ISignal<int> Navigate { get; }
    [NotNull] public RdCall<Unit, Unit> WaitForAsyncUpdateFinished { get; }
    [NotNull] public IViewableProperty<List<int>> SelectedNodes { get; }

    public RdVelriRoCoverageTreeViewModel()
    {
      _TreeStructureChanged = Child("treeStructureChanged", new RdSignal<Unit>(JetBrains.Rd.Impl.Serializers.ReadVoid, JetBrains.Rd.Impl.Serializers.WriteVoid));
      _TreeDataChanged = Child("treeDataChanged", new RdSignal<Unit>(JetBrains.Rd.Impl.Serializers.ReadVoid, JetBrains.Rd.Impl.Serializers.WriteVoid));
      _Select = Child("select", new RdSignal<RdVelriRoCoverageTreeSelectArgs>(RdVelriRoCoverageTreeSelectArgs.Read, RdVelriRoCoverageTreeSelectArgs.Write));
      GetRoot = Child("getRoot", new RdCall<Unit, RdVelriRoCoverageNode>(JetBrains.Rd.Impl.Serializers.ReadVoid, JetBrains.Rd.Impl.Serializers.WriteVoid, RdVelriRoCoverageNode.Read, RdVelriRoCoverageNode.Write));
      HasChildren = Child("hasChildren", new RdCall<int, bool>(JetBrains.Rd.Impl.Serializers.ReadInt, JetBrains.Rd.Impl.Serializers.WriteInt, JetBrains.Rd.Impl.Serializers.ReadBool, JetBrains.Rd.Impl.Serializers.WriteBool));
      // Node ids travel as plain ints. HasChildren and GetChildren each take one, and GetChildren
      // answers with a list of nodes serialized by RdVelriRoCoverageNode's own delegates.
      GetChildren = Child("getChildren", new RdCall<int, List<RdVelriRoCoverageNode>>(JetBrains.Rd.Impl.Serializers.ReadInt, JetBrains.Rd.Impl.Serializers.WriteInt,
        SerializersEx.List(RdVelriRoCoverageNode.Read), SerializersEx.List(RdVelriRoCoverageNode.Write)));
      // Exposed as ISignal<int>, so unlike the private signals above, Navigate can be both fired
      // and advised from outside.
      Navigate = Child("navigate", new RdSignal<int>(JetBrains.Rd.Impl.Serializers.ReadInt, JetBrains.Rd.Impl.Serializers.WriteInt));
      WaitForAsyncUpdateFinished = Child("waitForAsyncUpdateFinished", new RdCall<Unit, Unit>(JetBrains.Rd.Impl.Serializers.ReadVoid, JetBrains.Rd.Impl.Serializers.WriteVoid, JetBrains.Rd.Impl.Serializers.ReadVoid, JetBrains.Rd.Impl.Serializers.WriteVoid));
      // SelectedNodes starts as an empty list of node ids, not as null.
      SelectedNodes = Child("selectedNodes", new RdProperty<List<int>>(SerializersEx.List(JetBrains.Rd.Impl.Serializers.ReadInt), SerializersEx.List(JetBrains.Rd.Impl.Serializers.WriteInt), new List<int>()));
    }

    /// <summary>
    /// Each method fires its private signal; the two change signals carry no payload beyond
    /// Unit.Instance.
    /// </summary>
    public void TreeStructureChanged() => _TreeStructureChanged.Fire(Unit.Instance);
    public void TreeDataChanged() => _TreeDataChanged.Fire(Unit.Instance);
    public void Select(RdVelriRoCoverageTreeSelectArgs value) => _Select.Fire(value);
  }

  public sealed class RdVelriRoSnapshotConfigurationViewModel : RdVelriRoEntity
  {
    [NotNull] public IViewableProperty<bool> HighlightingEnabled { get; }
    [NotNull] public IViewableProperty<bool> FlattenNamespaces { get; }

    public RdVelriRoSnapshotConfigurationViewModel()
    {
      // Both properties get no initial value, unlike CanResetExcludedNodes and InProgress, which
      // start at false.
      HighlightingEnabled = Child("highlightingEnabled", new RdProperty<bool>(JetBrains.Rd.Impl.Serializers.ReadBool, JetBrains.Rd.Impl.Serializers.WriteBool));
      FlattenNamespaces = Child("flattenNamespaces", new RdProperty<bool>(JetBrains.Rd.Impl.Serializers.ReadBool, JetBrains.Rd.Impl.Serializers.WriteBool));
    }
  }

  public sealed class RdVelriRoManualFilter : RdVelriRoEntity
  {
    [NotNull] public IViewableProperty<bool> CanResetExcludedNodes { get; }
    [NotNull] public ISignal<Unit> ResetExcludedNodes { get; }

    public RdVelriRoManualFilter()
    {
      // Starts false, and the reset signal below carries no payload.
      CanResetExcludedNodes = Child("canResetExcludedNodes", new RdProperty<bool>(JetBrains.Rd.Impl.Serializers.ReadBool, JetBrains.Rd.Impl.Serializers.WriteBool, false));
      ResetExcludedNodes = Child("resetExcludedNodes", new RdSignal<Unit>(JetBrains.Rd.Impl.Serializers.ReadVoid, JetBrains.Rd.Impl.Serializers.WriteVoid));
    }
  }

  public sealed class RdVelriRoTargetFrameworkFilter : RdVelriRoEntity
  {
    [NotNull] public IViewableProperty<string> Text { get; }
    [NotNull] public IViewableProperty<string> Description { get; }
    [NotNull] public IViewableProperty<bool> Visible { get; }
    [NotNull] public IViewableProperty<List<RdVelriRoTargetFrameworkMoniker>> AllTargetFrameworks { get; }
    [NotNull] public IViewableProperty<List<RdVelriRoTargetFrameworkMoniker>> SelectedTargetFrameworks { get; }
    [NotNull] public ISignal<RdVelriRoTargetFrameworkMoniker> Select { get; }
    [NotNull] public ISignal<RdVelriRoTargetFrameworkMoniker> Unselect { get; }

    public RdVelriRoTargetFrameworkFilter()
    {
      // Text and Description use the non-nullable string serializers, unlike WorkspaceId in the
      // coverage browser.
      Text = Child("text", new RdProperty<string>(JetBrains.Rd.Impl.Serializers.ReadString, JetBrains.Rd.Impl.Serializers.WriteString));
      Description = Child("description", new RdProperty<string>(JetBrains.Rd.Impl.Serializers.ReadString, JetBrains.Rd.Impl.Serializers.WriteString));
      Visible = Child("visible", new RdProperty<bool>(JetBrains.Rd.Impl.Serializers.ReadBool, JetBrains.Rd.Impl.Serializers.WriteBool));
      // The full and the selected frameworks are each sent as a whole list, while Select and
      // Unselect below carry one moniker per event.
      AllTargetFrameworks = Child("allTargetFrameworks", new RdProperty<List<RdVelriRoTargetFrameworkMoniker>>(SerializersEx.List(RdVelriRoTargetFrameworkMoniker.Read), SerializersEx.List(RdVelriRoTargetFrameworkMoniker.Write)));
      SelectedTargetFrameworks = Child("selectedTargetFrameworks", new RdProperty<List<RdVelriRoTargetFrameworkMoniker>>(SerializersEx.List(RdVelriRoTargetFrameworkMoniker.Read), SerializersEx.List(RdVelriRoTargetFrameworkMoniker.Write)));
      Select = Child("select", new RdSignal<RdVelriRoTargetFrameworkMoniker>(RdVelriRoTargetFrameworkMoniker.Read, RdVelriRoTargetFrameworkMoniker.Write));
      Unselect = Child("unselect", new RdSignal<RdVelriRoTargetFrameworkMoniker>(RdVelriRoTargetFrameworkMoniker.Read, RdVelriRoTargetFrameworkMoniker.Write));
    }
  }

  public sealed class RdVelriRoCoverageTreeSearch : RdVelriRoEntity
  {
    private readonly RdSignal<Unit> _SearchIsFinished;
    [NotNull] public ISignal<string> SearchQuery { get; }
    [NotNull] public IViewableProperty<bool> InProgress { get; }

    public RdVelriRoCoverageTreeSearch()
    {
      // SearchQuery is a signal rather than a property, so each query is an event and no current
      // query is kept. InProgress starts false, and SearchIsFinished can only be fired through the
      // method below.
      SearchQuery = Child("searchQuery", new RdSignal<string>(JetBrains.Rd.Impl.Serializers.ReadString, JetBrains.Rd.Impl.Serializers.WriteString));
      InProgress = Child("inProgress", new RdProperty<bool>(JetBrains.Rd.Impl.Serializers.ReadBool, JetBrains.Rd.Impl.Serializers.WriteBool, false));
      _SearchIsFinished = Child("searchIsFinished", new RdSignal<Unit>(JetBrains.Rd.Impl.Serializers.ReadVoid, JetBrains.Rd.Impl.Serializers.WriteVoid));
    }

    /// <summary>
    /// Fires the private signal with no payload.
    /// </summary>
    public void SearchIsFinished() => _SearchIsFinished.Fire(Unit.Instance);
  }

  public sealed class RdVelriRoSolutionCoverageBrowser : RdVelriRoEntity
  {
    [NotNull] public IViewableProperty<string> WorkspaceId { get; }
    [NotNull] public IViewableProperty<RdVelriRoCoverageTreeStatisticsType> StatisticsType { get; }
    [NotNull] public ISignal<Unit> ActivationRequested { get; }
    [NotNull] public IViewableProperty<bool> IsBusy { get; }
    [NotNull] public RdCall<Unit, string> SaveData { get; }

    public RdVelriRoSolutionCoverageBrowser()
    {
      // The nullable string serializers let WorkspaceId be null; no initial value is given.
      WorkspaceId = Child("workspaceId", new RdProperty<string>(JetBrains.Rd.Impl.Serializers.ReadString.NullableClass(), JetBrains.Rd.Impl.Serializers.WriteString.NullableClass()));
      // The enum travels as its int position and is cast back without a check. It starts at Total
      // (0), and Session is written as 1 and SelectedTests as 2.
      StatisticsType = Child("statisticsType", new RdProperty<RdVelriRoCoverageTreeStatisticsType>((ctx, reader) => (RdVelriRoCoverageTreeStatisticsType) reader.ReadInt(),
        (ctx, writer, value) => writer.Write((int) value), RdVelriRoCoverageTreeStatisticsType.Total));
      ActivationRequested = Child("activationRequested", new RdSignal<Unit>(JetBrains.Rd.Impl.Serializers.ReadVoid, JetBrains.Rd.Impl.Serializers.WriteVoid));
      IsBusy = Child("isBusy", new RdProperty<bool>(JetBrains.Rd.Impl.Serializers.ReadBool, JetBrains.Rd.Impl.Serializers.WriteBool, false));
      // SaveData takes no argument and answers with a string that may be null.
      SaveData = Child("saveData", new RdCall<Unit, string>(JetBrains.Rd.Impl.Serializers.ReadVoid, JetBrains.Rd.Impl.Serializers.WriteVoid,
        JetBrains.Rd.Impl.Serializers.ReadString.NullableClass(), JetBrains.Rd.Impl.Serializers.WriteString.NullableClass()));
    }
  }

  public sealed class RdVelriRoIdeActionsNotifier : RdVelriRoEntity
  {
    [NotNull] public ISignal<Unit> SaveActionPerformed { get; }
    [NotNull] public ISignal<string> ProcessStartScheduled { get; }

    public RdVelriRoIdeActionsNotifier()
    {
      // Two signals: one without a payload, and one carrying a string through the non-nullable
      // serializer.
      SaveActionPerformed = Child("saveActionPerformed", new RdSignal<Unit>(JetBrains.Rd.Impl.Serializers.ReadVoid, JetBrains.Rd.Impl.Serializers.WriteVoid));
      ProcessStartScheduled = Child("processStartScheduled", new RdSignal<string>(JetBrains.Rd.Impl.Serializers.ReadString, JetBrains.Rd.Impl.Serializers.WriteString));
    }
  }

  /// <summary>The covering tests of a line marker, asked of the backend page by page.</summary>
  public sealed class RdVelriRoLineMarkerCoveringTestsProviderModel : RdVelriRoEntity
  {
    /// <summary>
    /// A single request/response call. The request carries a highlighter id and the number of tests
    /// already received, and the result's HasMore says whether more remain.
    /// </summary>
    [NotNull] public RdCall<RdVelriRoCoveringTestsRequest, RdVelriRoCoveringTestsRequestResult> GetCoveringTests { get; }

    public RdVelriRoLineMarkerCoveringTestsProviderModel()
    {
      GetCoveringTests = Child("getCoveringTests", new RdCall<RdVelriRoCoveringTestsRequest, RdVelriRoCoveringTestsRequestResult>(
        RdVelriRoCoveringTestsRequest.Read, RdVelriRoCoveringTestsRequest.Write, RdVelriRoCoveringTestsRequestResult.Read, RdVelriRoCoveringTestsRequestResult.Write));
    }
  }

  /// <summary>
  /// Both enums cross the wire as their int positions, so reordering or inserting members changes
  /// what existing numbers mean.
  /// </summary>
  public enum RdVelriRoCoverageTreeStatisticsType { Total, Session, SelectedTests }

  public enum RdVelriRoLineMarkerShape { SQUARE_DOT, CHEVRON, A_CIRCLE }

  /// <summary>A value of the model: its fields written and read in order, and printed.</summary>
  public abstract class RdVelriRoData : IPrintable
  {
    /// <summary>
    /// Used only for printing. Read and Write in each class are separate from it, so a field can be
    /// serialized without being printed, as several are.
    /// </summary>
    protected abstract object[] Fields { get; }

    /// <summary>
    /// Prints the type name, a space, then the fields joined by ", ", each rendered through
    /// PrintToString; ToString goes back through this Print.
    /// </summary>
    public void Print(PrettyPrinter printer) => printer.Print(GetType().Name + " " + string.Join(", ", Array.ConvertAll(Fields, field => field.PrintToString())));

    public override string ToString() => this.PrintToString();
  }

  public sealed class RdVelriRoCoverageNode : RdVelriRoData
  {
    public RdVelriRoCoverageNode(int id, [NotNull] string name, [CanBeNull] IconModel icon, int coveragePercent, int totalStatements, int uncoveredStatements,
      int priority, [CanBeNull] List<RdVelriRoCoverageNodeHighlightingRange> highlightings)
    {
      Id = id;
      Name = name;
      Icon = icon;
      CoveragePercent = coveragePercent;
      TotalStatements = totalStatements;
      UncoveredStatements = uncoveredStatements;
      Priority = priority;
      Highlightings = highlightings;
    }

    public int Id { get; }
    [NotNull] public string Name { get; }
    [CanBeNull] public IconModel Icon { get; }
    public int CoveragePercent { get; }
    public int TotalStatements { get; }
    public int UncoveredStatements { get; }
    public int Priority { get; }
    [CanBeNull] public List<RdVelriRoCoverageNodeHighlightingRange> Highlightings { get; }
    /// <summary>
    /// Prints five values, with the percentage as text ending in %, and leaves out Icon, Priority
    /// and Highlightings; for CoveragePercent 75 the third item reads 75%.
    /// </summary>
    protected override object[] Fields => new object[] { Id, Name, CoveragePercent + "%", TotalStatements, UncoveredStatements };

    /// <summary>
    /// Calls the reader inside the argument list, which works because C# evaluates arguments left
    /// to right. The reads therefore follow the constructor's parameter order, which must match
    /// Write. Icon and Highlightings may be null, while Name uses the non-nullable reader.
    /// </summary>
    public static CtxReadDelegate<RdVelriRoCoverageNode> Read = (ctx, reader) => new RdVelriRoCoverageNode(reader.ReadInt(), reader.ReadString(),
      IconModel.Read.NullableClass()(ctx, reader), reader.ReadInt(), reader.ReadInt(), reader.ReadInt(), reader.ReadInt(),
      SerializersEx.List(RdVelriRoCoverageNodeHighlightingRange.Read).NullableClass()(ctx, reader));
    public static CtxWriteDelegate<RdVelriRoCoverageNode> Write = (ctx, writer, value) =>
    {
      writer.Write(value.Id);
      writer.Write(value.Name);
      IconModel.Write.NullableClass()(ctx, writer, value.Icon);
      writer.Write(value.CoveragePercent);
      writer.Write(value.TotalStatements);
      writer.Write(value.UncoveredStatements);
      writer.Write(value.Priority);
      // Highlightings goes last, as a nullable list of ranges.
      SerializersEx.List(RdVelriRoCoverageNodeHighlightingRange.Write).NullableClass()(ctx, writer, value.Highlightings);
    };
  }

  public sealed class RdVelriRoCoverageNodeHighlightingRange : RdVelriRoData
  {
    public RdVelriRoCoverageNodeHighlightingRange(int start, int end)
    {
      Start = start;
      End = end;
    }

    public int Start { get; }
    public int End { get; }
    protected override object[] Fields => new object[] { Start, End };

    /// <summary>
    /// Start is read before End, the order in which Write emits them.
    /// </summary>
    public static CtxReadDelegate<RdVelriRoCoverageNodeHighlightingRange> Read = (ctx, reader) => new RdVelriRoCoverageNodeHighlightingRange(reader.ReadInt(), reader.ReadInt());
    public static CtxWriteDelegate<RdVelriRoCoverageNodeHighlightingRange> Write = (ctx, writer, value) =>
    {
      writer.Write(value.Start);
      writer.Write(value.End);
    };
  }

  public sealed class RdVelriRoCoverageTreeSelectArgs : RdVelriRoData
  {
    public RdVelriRoCoverageTreeSelectArgs([NotNull] List<int> nodeIds, bool focus)
    {
      NodeIds = nodeIds;
      Focus = focus;
    }

    [NotNull] public List<int> NodeIds { get; }
    public bool Focus { get; }
    /// <summary>
    /// Prints the whole id list and the focus flag.
    /// </summary>
    protected override object[] Fields => new object[] { NodeIds, Focus };

    /// <summary>
    /// The id list comes first, through the non-nullable list reader, and the bool follows.
    /// </summary>
    public static CtxReadDelegate<RdVelriRoCoverageTreeSelectArgs> Read = (ctx, reader) =>
      new RdVelriRoCoverageTreeSelectArgs(SerializersEx.List(JetBrains.Rd.Impl.Serializers.ReadInt)(ctx, reader), reader.ReadBool());
    public static CtxWriteDelegate<RdVelriRoCoverageTreeSelectArgs> Write = (ctx, writer, value) =>
    {
      SerializersEx.List(JetBrains.Rd.Impl.Serializers.WriteInt)(ctx, writer, value.NodeIds);
      writer.Write(value.Focus);
    };
  }

  public sealed class RdVelriRoTargetFrameworkMoniker : RdVelriRoData
  {
    public RdVelriRoTargetFrameworkMoniker([NotNull] string id, [NotNull] string presentableName)
    {
      Id = id;
      PresentableName = presentableName;
    }

    [NotNull] public string Id { get; }
    [NotNull] public string PresentableName { get; }
    /// <summary>
    /// Prints only Id, though PresentableName is written and read as well.
    /// </summary>
    protected override object[] Fields => new object[] { Id };

    public static CtxReadDelegate<RdVelriRoTargetFrameworkMoniker> Read = (ctx, reader) => new RdVelriRoTargetFrameworkMoniker(reader.ReadString(), reader.ReadString());
    public static CtxWriteDelegate<RdVelriRoTargetFrameworkMoniker> Write = (ctx, writer, value) =>
    {
      writer.Write(value.Id);
      writer.Write(value.PresentableName);
    };
  }

  public sealed class RdVelriRoCoveringTestsRequest : RdVelriRoData
  {
    public RdVelriRoCoveringTestsRequest(long highlighterId, int receivedTestsCount)
    {
      HighlighterId = highlighterId;
      ReceivedTestsCount = receivedTestsCount;
    }

    public long HighlighterId { get; }
    public int ReceivedTestsCount { get; }
    protected override object[] Fields => new object[] { HighlighterId, ReceivedTestsCount };

    /// <summary>
    /// A long, then an int, in the order Write emits them.
    /// </summary>
    public static CtxReadDelegate<RdVelriRoCoveringTestsRequest> Read = (ctx, reader) => new RdVelriRoCoveringTestsRequest(reader.ReadLong(), reader.ReadInt());
    public static CtxWriteDelegate<RdVelriRoCoveringTestsRequest> Write = (ctx, writer, value) =>
    {
      writer.Write(value.HighlighterId);
      writer.Write(value.ReceivedTestsCount);
    };
  }

  public sealed class RdVelriRoCoveringTest : RdVelriRoData
  {
    public RdVelriRoCoveringTest([NotNull] string id, [CanBeNull] string @namespace, [NotNull] string presentation, [NotNull] string sessionId,
      [NotNull] string sessionName, RdUnitTestStatus status, bool outdated, [CanBeNull] string shortMessage, [CanBeNull] IconModel icon)
    {
      Id = id;
      Namespace = @namespace;
      Presentation = presentation;
      SessionId = sessionId;
      SessionName = sessionName;
      Status = status;
      Outdated = outdated;
      ShortMessage = shortMessage;
      Icon = icon;
    }

    [NotNull] public string Id { get; }
    [CanBeNull] public string Namespace { get; }
    [NotNull] public string Presentation { get; }
    [NotNull] public string SessionId { get; }
    [NotNull] public string SessionName { get; }
    public RdUnitTestStatus Status { get; }
    public bool Outdated { get; }
    [CanBeNull] public string ShortMessage { get; }
    [CanBeNull] public IconModel Icon { get; }
    /// <summary>
    /// Prints four of the nine fields and leaves out the ids, namespace, short message and icon.
    /// </summary>
    protected override object[] Fields => new object[] { Presentation, SessionName, Status, Outdated };

    /// <summary>
    /// Reads nine values in parameter order: plain strings for id, presentation, session id and
    /// session name; nullable strings for namespace and short message; the status as an int cast
    /// back; the outdated flag; and a nullable icon.
    /// </summary>
    public static CtxReadDelegate<RdVelriRoCoveringTest> Read = (ctx, reader) => new RdVelriRoCoveringTest(reader.ReadString(),
      JetBrains.Rd.Impl.Serializers.ReadString.NullableClass()(ctx, reader), reader.ReadString(), reader.ReadString(), reader.ReadString(),
      (RdUnitTestStatus) reader.ReadInt(), reader.ReadBool(), JetBrains.Rd.Impl.Serializers.ReadString.NullableClass()(ctx, reader),
      IconModel.Read.NullableClass()(ctx, reader));
    public static CtxWriteDelegate<RdVelriRoCoveringTest> Write = (ctx, writer, value) =>
    {
      writer.Write(value.Id);
      JetBrains.Rd.Impl.Serializers.WriteString.NullableClass()(ctx, writer, value.Namespace);
      writer.Write(value.Presentation);
      writer.Write(value.SessionId);
      writer.Write(value.SessionName);
      writer.Write((int) value.Status);
      writer.Write(value.Outdated);
      JetBrains.Rd.Impl.Serializers.WriteString.NullableClass()(ctx, writer, value.ShortMessage);
      IconModel.Write.NullableClass()(ctx, writer, value.Icon);
    };
  }

  public sealed class RdVelriRoCoveringTestsRequestResult : RdVelriRoData
  {
    public RdVelriRoCoveringTestsRequestResult(int failedCount, int outdatedCount, [NotNull] List<RdVelriRoCoveringTest> tests, bool hasMore)
    {
      FailedCount = failedCount;
      OutdatedCount = outdatedCount;
      Tests = tests;
      HasMore = hasMore;
    }

    public int FailedCount { get; }
    public int OutdatedCount { get; }
    [NotNull] public List<RdVelriRoCoveringTest> Tests { get; }
    public bool HasMore { get; }
    protected override object[] Fields => new object[] { FailedCount, OutdatedCount, Tests, HasMore };

    /// <summary>
    /// FailedCount and OutdatedCount come before the test list, and HasMore comes last; the list
    /// itself uses the non-nullable reader.
    /// </summary>
    public static CtxReadDelegate<RdVelriRoCoveringTestsRequestResult> Read = (ctx, reader) => new RdVelriRoCoveringTestsRequestResult(reader.ReadInt(),
      reader.ReadInt(), SerializersEx.List(RdVelriRoCoveringTest.Read)(ctx, reader), reader.ReadBool());
    public static CtxWriteDelegate<RdVelriRoCoveringTestsRequestResult> Write = (ctx, writer, value) =>
    {
      writer.Write(value.FailedCount);
      writer.Write(value.OutdatedCount);
      SerializersEx.List(RdVelriRoCoveringTest.Write)(ctx, writer, value.Tests);
      writer.Write(value.HasMore);
    };
  }

  /// <summary>A gutter marker of coverage: the highlighter's model with its shape and whether it is faded.</summary>
  public sealed class RdVelriRoLineMarkerModel : HighlighterModel
  {
    /// <summary>
    /// Takes its own three values first, then the base's eleven, which it passes unchanged to
    /// HighlighterModel.
    /// </summary>
    public RdVelriRoLineMarkerModel([CanBeNull] string markerAttributeId, RdVelriRoLineMarkerShape shape, bool faded, int layer, bool isExactRange,
      DocumentVersion documentVersion, bool isGreedyToLeft, bool isGreedyToRight, bool isThinErrorStripeMark, [CanBeNull] string textToHighlight, long id,
      [CanBeNull] string attributeId, int start, int end)
      : base(layer, isExactRange, documentVersion, isGreedyToLeft, isGreedyToRight, isThinErrorStripeMark, textToHighlight, id, attributeId, start, end)
    {
      MarkerAttributeId = markerAttributeId;
      Shape = shape;
      Faded = faded;
    }

    [CanBeNull] public string MarkerAttributeId { get; }
    public RdVelriRoLineMarkerShape Shape { get; }
    public bool Faded { get; }
    /// <summary>
    /// Returns a space and the shape's enum name, plus " faded" when Faded is set; CHEVRON unfaded
    /// gives " CHEVRON".
    /// </summary>
    protected override string Details => " " + Shape + (Faded ? " faded" : "");

    /// <summary>
    /// Hides the base's Read. It reads this class's three fields first, then a whole
    /// HighlighterModel, and copies that value's fields into the new instance.
    /// </summary>
    public new static CtxReadDelegate<RdVelriRoLineMarkerModel> Read = (ctx, reader) =>
    {
      var markerAttributeId = JetBrains.Rd.Impl.Serializers.ReadString.NullableClass()(ctx, reader);
      var shape = (RdVelriRoLineMarkerShape) reader.ReadInt();
      var faded = reader.ReadBool();
      // b serves only to carry the base's fields into the constructor call below.
      var b = HighlighterModel.Read(ctx, reader);
      return new RdVelriRoLineMarkerModel(markerAttributeId, shape, faded, b.Layer, b.IsExactRange, b.DocumentVersion, b.IsGreedyToLeft,
        b.IsGreedyToRight, b.IsThinErrorStripeMark, b.TextToHighlight, b.Id, b.AttributeId, b.Start, b.End);
    };
    public new static CtxWriteDelegate<RdVelriRoLineMarkerModel> Write = (ctx, writer, value) =>
    {
      JetBrains.Rd.Impl.Serializers.WriteString.NullableClass()(ctx, writer, value.MarkerAttributeId);
      writer.Write((int) value.Shape);
      writer.Write(value.Faded);
      // The base part goes last, after shape and faded, matching the order Read uses.
      HighlighterModel.Write(ctx, writer, value);
    };
  }

  /// <summary>What the frontend's coverage actions put in their data context: the workspace focused, Unity's extra arguments.</summary>
  public sealed class RdVelriRoDataConstant : RdDataConstant
  {
    public RdVelriRoDataConstant([CanBeNull] string focusedWorkspaceId, [CanBeNull] List<string> unityExtraArguments)
    {
      FocusedWorkspaceId = focusedWorkspaceId;
      UnityExtraArguments = unityExtraArguments;
    }

    [CanBeNull] public string FocusedWorkspaceId { get; }
    [CanBeNull] public List<string> UnityExtraArguments { get; }

    /// <summary>
    /// Both values may be null: the workspace id and the whole list of Unity arguments, each read
    /// through a nullable reader.
    /// </summary>
    public static CtxReadDelegate<RdVelriRoDataConstant> Read = (ctx, reader) => new RdVelriRoDataConstant(
      JetBrains.Rd.Impl.Serializers.ReadString.NullableClass()(ctx, reader), SerializersEx.List(JetBrains.Rd.Impl.Serializers.ReadString).NullableClass()(ctx, reader));
    public static CtxWriteDelegate<RdVelriRoDataConstant> Write = (ctx, writer, value) =>
    {
      JetBrains.Rd.Impl.Serializers.WriteString.NullableClass()(ctx, writer, value.FocusedWorkspaceId);
      SerializersEx.List(JetBrains.Rd.Impl.Serializers.WriteString).NullableClass()(ctx, writer, value.UnityExtraArguments);
    };
  }
}
