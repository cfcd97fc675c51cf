// Stand-in for the coverage workspace's contract (JetBrains.velriRo.Workspace.*): what the IDE side of the coverage
// tool asks of a workspace and of the snapshot open in it. The services are implemented by the engine stand-in
// (Engine.cs); the data types here are the real ones, small.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Application.Parts;
using JetBrains.velriRo.Workspace.Contract.Reactive;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Util.Dotnet.TargetFrameworkIds;
using JetBrains.velriRo.Workspace.Contract.Filtering;
using JetBrains.velriRo.Shared.CoverageTree;
using JetBrains.velriRo.Shared.LightContainer;
using JetBrains.velriRo.Workspace.Contract.CoverageTree;
using JetBrains.velriRo.Workspace.Contract.Infrastructure;

namespace JetBrains.velriRo.Workspace
{
  /// <summary>A coverage workspace: its own components and the container of the snapshot open in it, if any.</summary>
  public interface IWorkspace
  {
    Lifetime Lifetime { get; }
    ILightContainer WorkspaceContainer { get; }
    IProperty<ILightContainer> SnapshotContainer { get; }
  }

  public static class WorkspaceEx
  {
    public static T GetComponent<T>(this IWorkspace workspace) where T : class => workspace.WorkspaceContainer.GetComponent<T>();
  }

  public sealed class WorkspaceId : IEquatable<WorkspaceId>
  {
    private readonly Guid myId;

    public WorkspaceId(Guid id) { myId = id; }
    public WorkspaceId(string id) : this(Guid.Parse(id)) { }

    public bool Equals(WorkspaceId other) => other != null && myId == other.myId;
    public override bool Equals(object obj) => Equals(obj as WorkspaceId);
    public override int GetHashCode() => myId.GetHashCode();
    public override string ToString() => myId.ToString("N");
    public static bool operator ==(WorkspaceId a, WorkspaceId b) => Equals(a, b);
    public static bool operator !=(WorkspaceId a, WorkspaceId b) => !Equals(a, b);
  }

  /// <summary>Marks the classes that each snapshot's container creates, beside the engine's own services.</summary>
  [AttributeUsage(AttributeTargets.Class)]
  public class SnapshotClientModelComponentAttribute : ComponentAttribute { }

  /// <summary>Marks the classes that each workspace's container creates.</summary>
  [AttributeUsage(AttributeTargets.Class)]
  public class WorkspaceClientModelComponentAttribute : ComponentAttribute { }
}

namespace JetBrains.velriRo.Shared.CoverageTree
{
  public sealed class CoverageNodeKind
  {
    private readonly string myName;

    public CoverageNodeKind(string name, bool isFunction = false, int priority = 0)
    {
      myName = name;
      IsFunction = isFunction;
      Priority = priority;
    }

    public bool IsFunction { get; }
    /// <summary>Where nodes of the kind come among their siblings (lower first).</summary>
    public int Priority { get; }

    public static readonly CoverageNodeKind Root = new CoverageNodeKind("Root");
    public static readonly CoverageNodeKind Assembly = new CoverageNodeKind("Assembly", priority: 2);
    public static readonly CoverageNodeKind Namespace = new CoverageNodeKind("Namespace", priority: 3);
    public static readonly CoverageNodeKind Type = new CoverageNodeKind("Type", priority: 4);
    public static readonly CoverageNodeKind Method = new CoverageNodeKind("Method", true, 5);
    public static readonly CoverageNodeKind Property = new CoverageNodeKind("Property", priority: 5);
    public static readonly CoverageNodeKind Event = new CoverageNodeKind("Event", priority: 5);
    public static readonly CoverageNodeKind AnonymousMethod = new CoverageNodeKind("AnonymousMethod", true, 6);
    public static readonly CoverageNodeKind OwnCoverage = new CoverageNodeKind("OwnCoverage", true, 7);

    public override string ToString() => myName;
  }

  public static class SolutionBasedCoverageNodeKind
  {
    public static readonly CoverageNodeKind Project = new CoverageNodeKind("Project", priority: 1);
    public static readonly CoverageNodeKind SolutionFolder = new CoverageNodeKind("SolutionFolder");
  }

  /// <summary>What sets a node's icon apart beside its kind (the snapshot keeps no access of code: none).</summary>
  public enum CoverageNodeModifier { None }

  public interface ICoverageNodeIconProvider
  {
    JetBrains.UI.Icons.IconId GetIcon(CoverageNodeKind kind, CoverageNodeModifier modifier);
  }
}

namespace JetBrains.velriRo.Workspace.Contract.Reactive
{
  /// <summary>A value the engine tells, which may not be known yet; the engine tells it again after each change it makes.</summary>
  public interface IReadonlyReactiveProperty<T> : JetBrains.Collections.Viewable.ISource<T>
  {
    JetBrains.Core.Maybe<T> Maybe { get; }
  }

  public sealed class ReactiveProperty<T> : IReadonlyReactiveProperty<T>
  {
    private readonly JetBrains.Collections.Viewable.Signal<T> myChange = new JetBrains.Collections.Viewable.Signal<T>();

    public JetBrains.Core.Maybe<T> Maybe { get; private set; }

    public T Value
    {
      get => Maybe.ValueOrDefault;
      set
      {
        Maybe = new JetBrains.Core.Maybe<T>(value);
        myChange.Fire(value);
      }
    }

    public void Advise(Lifetime lifetime, Action<T> handler) => myChange.Advise(lifetime, handler);
  }
}

namespace JetBrains.velriRo.Workspace.Contract.TaskMonitor
{
  using JetBrains.velriRo.Workspace.Contract.Filtering;

  public static class TaskMonitorEx
  {
    /// <summary>Runs the engine's query and shows it under the progress of the id while it runs.</summary>
    public static Task<CoverageNodeId[]> GetExcludedNodeIdsFromFilterAsyncPublishingProgress(this IManualNodesFilterConfigurator configurator,
      CoverageNodeId[] nodeIds, ProgressId progressId) => configurator.GetExcludedNodeIdsFromFilterAsync(nodeIds);
  }
}

namespace JetBrains.velriRo.Workspace.Contract.CoverageTree
{
  public readonly struct CoverageNodeId : IEquatable<CoverageNodeId>
  {
    public CoverageNodeId(int value) { Value = value; }

    public int Value { get; }

    public bool Equals(CoverageNodeId other) => Value == other.Value;
    public override bool Equals(object obj) => obj is CoverageNodeId other && Equals(other);
    public override int GetHashCode() => Value;
    public override string ToString() => "#" + Value;
    public static bool operator ==(CoverageNodeId a, CoverageNodeId b) => a.Equals(b);
    public static bool operator !=(CoverageNodeId a, CoverageNodeId b) => !a.Equals(b);
  }

  /// <summary>A node of the coverage tree: its kind, name and statements covered out of all.</summary>
  public sealed class NodeInfo
  {
    public NodeInfo(CoverageNodeId id, CoverageNodeId? parentId, CoverageNodeKind kind, string shortPresentableName, int coveredStatements, int totalStatements,
      bool hasChildren = false)
    {
      Id = id;
      ParentId = parentId;
      Kind = kind;
      ShortPresentableName = shortPresentableName;
      CoveredStatements = coveredStatements;
      TotalStatements = totalStatements;
      HasChildren = hasChildren;
    }

    public CoverageNodeId Id { get; }
    public CoverageNodeId? ParentId { get; }
    public CoverageNodeKind Kind { get; }
    public string ShortPresentableName { get; }
    /// <summary>The name the tree shows.</summary>
    public string FullPresentableName => ShortPresentableName;
    public CoverageNodeModifier Modifier => CoverageNodeModifier.None;
    public bool HasChildren { get; }
    public int CoveredStatements { get; }
    public int TotalStatements { get; }
    public int CoveragePercent => TotalStatements == 0 ? 0 : CoveredStatements * 100 / TotalStatements;

    public override string ToString() => $"{Kind} {ShortPresentableName} {CoveragePercent}% ({CoveredStatements}/{TotalStatements})";
  }

  /// <summary>The nodes of the snapshot's coverage tree, as the manual and target framework filters leave them.</summary>
  public interface ICoverageTreeStructureProvider
  {
    Task<NodeInfo[]> GetChildrenAsync(CoverageNodeId? parentId);
    Task<NodeInfo> GetRootNodeInfo();
    /// <summary>The node, null when the tree does not show it.</summary>
    Task<NodeInfo> GetNodeInfo(CoverageNodeId nodeId);
    Task<NodeInfo[]> GetChildInfos(CoverageNodeId nodeId);
    /// <summary>The ancestors of the node, its parent first; null when the tree does not show it.</summary>
    Task<CoverageNodeId[]> GetParentIds(CoverageNodeId nodeId);
    Task<int> GetEstimatedNodesCount();
    /// <summary>Completes when the tree's changes under way are done.</summary>
    Task WhenCurrentModificationFinished();
    /// <summary>Fires when the tree changes (data added or removed, filters changed).</summary>
    ISimpleSignal StructureChanged { get; }
  }
}

namespace JetBrains.velriRo.Workspace.Contract.CoverageTreeQuickSearch
{
  public sealed class QuickSearchMatchingNodeInfo
  {
    public QuickSearchMatchingNodeInfo(CoverageNodeId nodeId, int[] matchingSymbolIndices)
    {
      NodeId = nodeId;
      MatchingSymbolIndices = matchingSymbolIndices;
    }

    public CoverageNodeId NodeId { get; }
    public int[] MatchingSymbolIndices { get; }
  }

  public sealed class QuickSearchResult
  {
    public QuickSearchResult(QuickSearchMatchingNodeInfo[] matchingNodes, CoverageNodeId[] parentIds)
    {
      MatchingNodes = matchingNodes;
      ParentIds = parentIds;
    }

    public QuickSearchMatchingNodeInfo[] MatchingNodes { get; }
    public CoverageNodeId[] ParentIds { get; }
  }

  public interface ICoverageTreeQuickSearchService
  {
    Task<QuickSearchResult> GetQuickSearchResultAsync(string filter);
  }
}

namespace JetBrains.velriRo.Workspace.Contract.Infrastructure
{
  /// <summary>The id of a progress that the engine publishes while it works.</summary>
  public class ProgressId
  {
    public ProgressId(Guid id) { Id = id; }

    public Guid Id { get; }
  }

  public sealed class NullProgressId : ProgressId
  {
    public static readonly NullProgressId Instance = new NullProgressId();

    private NullProgressId() : base(Guid.Empty) { }
  }

  public sealed class CustomWebProxySettings
  {
    public CustomWebProxySettings(string hostname, int port, string username, string password)
    {
      Hostname = hostname;
      Port = port;
      Username = username;
      Password = password;
    }

    public static readonly CustomWebProxySettings Default = new CustomWebProxySettings(null, 0, null, null);

    public string Hostname { get; }
    public int Port { get; }
    public string Username { get; }
    public string Password { get; }
  }
}

namespace JetBrains.velriRo.Workspace.Contract.Filtering
{
  /// <summary>Masks of the code to measure or not: module, module version, class, function.</summary>
  public sealed class CoverageFilter
  {
    public CoverageFilter(string moduleMask, string moduleVersionMask = "*", string classMask = "*", string functionMask = "*", bool isEnabled = true)
    {
      ModuleMask = moduleMask;
      ModuleVersionMask = moduleVersionMask;
      ClassMask = classMask;
      FunctionMask = functionMask;
      IsEnabled = isEnabled;
    }

    public string ModuleMask { get; }
    public string ModuleVersionMask { get; }
    public string ClassMask { get; }
    public string FunctionMask { get; }
    public bool IsEnabled { get; }

    public override string ToString() => $"{ModuleMask};{ModuleVersionMask};{ClassMask};{FunctionMask}";
  }

  public sealed class CoverageFilterSet
  {
    public CoverageFilterSet(IEnumerable<CoverageFilter> includeFilters, IEnumerable<CoverageFilter> excludeFilters)
    {
      IncludeFilters = includeFilters.ToArray();
      ExcludeFilters = excludeFilters.ToArray();
    }

    public CoverageFilter[] IncludeFilters { get; }
    public CoverageFilter[] ExcludeFilters { get; }
  }

  /// <summary>Code marked with an attribute whose class matches the mask is not measured.</summary>
  public sealed class AttributeFilter
  {
    public AttributeFilter(string classMask, bool isEnabled = true)
    {
      ClassMask = classMask;
      IsEnabled = isEnabled;
    }

    public string ClassMask { get; }
    public bool IsEnabled { get; }
  }

  public sealed class AttributeFilterSet
  {
    public AttributeFilterSet(IEnumerable<AttributeFilter> excludeFilters) { ExcludeFilters = excludeFilters.ToArray(); }

    public AttributeFilter[] ExcludeFilters { get; }
  }

  /// <summary>Nodes excluded by hand from the results of a snapshot.</summary>
  public sealed class AppliedManualNodesFilter
  {
    public AppliedManualNodesFilter(CoverageNodeId[] nodeIds, bool excludeAllExcept)
    {
      NodeIds = nodeIds;
      ExcludeAllExcept = excludeAllExcept;
    }

    public CoverageNodeId[] NodeIds { get; }
    public bool ExcludeAllExcept { get; }
  }

  public interface IManualNodesFilterConfigurator
  {
    IEnumerable<CoverageNodeId> NodesForbiddenForExclude { get; }
    IEnumerable<CoverageNodeId> NodesForbiddenForExcludeAllExcept { get; }
    IReadonlyReactiveProperty<bool> HasCurrentlyExcludedNodes { get; }
    Task ExcludeNodes(CoverageNodeId[] nodeIds, ProgressId progressId);
    Task ExcludeAllNodesExcept(CoverageNodeId[] nodeIds, ProgressId progressId);
    Task ResetExcludedNodes();
    /// <summary>The nodes that excluding these takes along: those below them.</summary>
    Task<CoverageNodeId[]> GetExcludedNodeIdsFromFilterAsync(CoverageNodeId[] nodeIds);
    Task ConfigureFilterAsync(CoverageNodeId[] nodeIds, ProgressId progressId);
  }

  public interface IAutoPropertiesFilterConfigurator
  {
    IReadonlyReactiveProperty<bool> HasCurrentlyExcludedNodes { get; }
  }

  public interface IDocumentsFilterConfigurator
  {
    IReadonlyReactiveProperty<bool> HasCurrentlyExcludedNodes { get; }
    Task SetFilteredDocumentMasks(string[] masks);
  }

  /// <summary>Makes the runtime filters that leave the code of a node out of later coverage.</summary>
  public interface ICoverageFiltersFactory
  {
    Task<IEnumerable<CoverageFilter>> TryCreateExcludeFiltersByCoverageNode(CoverageNodeId nodeId);
  }
}

namespace JetBrains.velriRo.DataAccess.Filtering.Dal.Interface
{
  using JetBrains.Metadata.Utils;
  using JetBrains.velriRo.Workspace.Contract.Filtering;

  /// <summary>The enabled filters, as the profiler core takes them.</summary>
  public sealed class ProfilerFilters
  {
    public ProfilerFilters(IEnumerable<CoverageFilter> include, IEnumerable<CoverageFilter> exclude)
    {
      Include = include.ToArray();
      Exclude = exclude.ToArray();
    }

    public CoverageFilter[] Include { get; }
    public CoverageFilter[] Exclude { get; }
  }

  public static class ProfilerFiltersEx
  {
    public static ProfilerFilters ToProfilerFilters(this CoverageFilterSet filters) =>
      new ProfilerFilters(filters.IncludeFilters.Where(f => f.IsEnabled), filters.ExcludeFilters.Where(f => f.IsEnabled));

    /// <summary>The filters as wildcards that metadata (modules, classes, functions) is matched against.</summary>
    public static MetadataFilters ToWildcards(this ProfilerFilters filters) =>
      new MetadataFilters(filters.Include.Select(Wildcard), filters.Exclude.Select(Wildcard));

    private static MetadataFilter Wildcard(CoverageFilter filter) => new MetadataFilter(filter.ModuleMask, filter.ClassMask, filter.FunctionMask);
  }
}

namespace JetBrains.velriRo.Workspace.Contract.Filtering.TargetFrameworkFilter
{
  public interface ITargetFrameworkFilterConfigurator
  {
    IProperty<TargetFrameworkId[]> AllTargetFrameworks { get; }
    Task Reset(IEnumerable<TargetFrameworkId> excludedTargetFrameworks);
    Task IncludeTargetFramework(TargetFrameworkId targetFramework);
    Task ExcludeTargetFramework(TargetFrameworkId targetFramework);
  }
}

namespace JetBrains.velriRo.Workspace.Contract.Grouping
{
  public interface INamespaceGroupingConfigurator
  {
    IProperty<bool> GroupingEnabled { get; }
  }
}

namespace JetBrains.velriRo.Workspace.Contract.DocumentsMarkup.PathMapping
{
  public interface IPathMappingRootConsumer
  {
    /// <summary>The folder under which the snapshot's source files are looked for when they are not where the PDBs say.</summary>
    Task SetPathMappingRoot(string root);
  }
}

namespace JetBrains.velriRo.Workspace.Contract.SnapshotCore
{
  public interface ISnapshotLocationProvider
  {
    IProperty<string> SnapshotLocation { get; }
  }

  public interface ISnapshotSaver
  {
    /// <summary>Saves the snapshot open, as it is now, to the file.</summary>
    Task SaveSnapshotAsync(string path, ProgressId progressId);
  }
}

namespace JetBrains.velriRo.Workspace.Contract.WorkspaceCore
{
  public enum SnapshotPersistenceMode { OnWorkspaceClosed, Never }

  /// <summary>The snapshot open in a workspace.</summary>
  public interface IWorkspaceSnapshotManager
  {
    IProperty<SnapshotPersistenceMode> SnapshotPersistenceMode { get; }
    /// <summary>Opens the cumulative snapshot saved at the path, or makes an empty one there.</summary>
    Task OpenOrCreateCumulativeSnapshotAsync(string snapshotPath, bool create, ProgressId progressId);
  }

  public interface IWorkspacePresentableNameManager
  {
    IReadonlyReactiveProperty<string> PresentableName { get; }
  }
}

namespace JetBrains.velriRo.Workspace.Contract.Reporting
{
  public interface IHtmlReportBuilder
  {
    Task BuildReport(string fileName, bool includeSensitiveInfo, bool singlePage, string[] additionalInputDirectories,
      CustomWebProxySettings proxySettings, ProgressId progressId);
  }

  public interface IJsonReportBuilder
  {
    Task BuildReport(string fileName, bool includeSensitiveInfo, ProgressId progressId);
  }

  public interface IXmlReportBuilder
  {
    Task BuildReport(string fileName, bool includeSensitiveInfo, ProgressId progressId);
  }

  public interface IDetailedXmlReportBuilder
  {
    Task BuildReport(string fileName, bool includeSensitiveInfo, ProgressId progressId);
  }

  public interface INDependReportBuilder
  {
    Task BuildReport(string fileName, bool includeSensitiveInfo, ProgressId progressId);
  }
}

namespace JetBrains.velriRo.Workspace.Contract.CoverageAnalysis
{
  /// <summary>The coverage details of the snapshot's nodes; they change when data is added or removed.</summary>
  public interface ICoverageDetailsProvider
  {
    ISimpleSignal DetailsChanged { get; }
    Task<CoverageDetails> GetRootDetails();
    /// <summary>The details of the node's children, in the order the structure gives them.</summary>
    Task<CoverageDetails[]> GetChildDetails(CoverageNodeId nodeId);
  }

  /// <summary>How much of a node's code was covered.</summary>
  public sealed class CoverageDetails
  {
    public CoverageDetails(int coveredStatements, int totalStatements)
    {
      CoveredStatements = coveredStatements;
      TotalStatements = totalStatements;
    }

    public int CoveredStatements { get; }
    public int TotalStatements { get; }
    public int CoveragePercent => TotalStatements == 0 ? 0 : CoveredStatements * 100 / TotalStatements;
  }
}

namespace JetBrains.velriRo.Workspace.Contract.DocumentsMarkup
{
  /// <summary>A statement of a method: its index among the method's statements. A synthetic one (typed in since the build) has no method.</summary>
  public readonly struct StatementId : IEquatable<StatementId>
  {
    public StatementId(CoverageNodeId methodNodeId, int statementIndex)
    {
      MethodNodeId = methodNodeId;
      StatementIndex = statementIndex;
    }

    public CoverageNodeId MethodNodeId { get; }
    public int StatementIndex { get; }

    public bool Equals(StatementId other) => MethodNodeId == other.MethodNodeId && StatementIndex == other.StatementIndex;
    public override bool Equals(object obj) => obj is StatementId other && Equals(other);
    public override int GetHashCode() => (MethodNodeId.GetHashCode() * 397) ^ StatementIndex;
    public override string ToString() => MethodNodeId + ":" + StatementIndex;
  }

  /// <summary>A document's checksum, as a PDB holds it: the algorithm and the hash.</summary>
  public sealed class DocumentChecksum : IEquatable<DocumentChecksum>
  {
    public DocumentChecksum(Guid algorithmId, byte[] value)
    {
      AlgorithmId = algorithmId;
      Value = value;
    }

    public Guid AlgorithmId { get; }
    public byte[] Value { get; }

    public bool Equals(DocumentChecksum other) => other != null && AlgorithmId == other.AlgorithmId && Value.SequenceEqual(other.Value);
    public override bool Equals(object obj) => Equals(obj as DocumentChecksum);
    public override int GetHashCode() => Value.Aggregate(AlgorithmId.GetHashCode(), (hash, b) => hash * 31 + b);
    public override string ToString() => AlgorithmId + ":" + string.Concat(Value.Select(b => b.ToString("X2")));
  }

  /// <summary>Lines and columns (1-based, the end column after the last character) of a statement in its document.</summary>
  public readonly struct PdbTextRange
  {
    public PdbTextRange(int startLine, int startColumn, int endLine, int endColumn)
    {
      StartLine = startLine;
      StartColumn = startColumn;
      EndLine = endLine;
      EndColumn = endColumn;
    }

    public int StartLine { get; }
    public int StartColumn { get; }
    public int EndLine { get; }
    public int EndColumn { get; }
  }

  public sealed class PdbStatementRange
  {
    public PdbStatementRange(PdbTextRange range, StatementId statementId, IList<PdbStatementRange> nestedStatements = null)
    {
      Range = range;
      StatementId = statementId;
      NestedStatements = nestedStatements;
    }

    public PdbTextRange Range { get; }
    public StatementId StatementId { get; }
    public IList<PdbStatementRange> NestedStatements { get; }
  }

  /// <summary>The statements of a document as one PDB gives them, with the document's checksum there.</summary>
  public sealed class DocumentPdbStatementRanges
  {
    public DocumentPdbStatementRanges(DocumentChecksum documentChecksum, IEnumerable<PdbStatementRange> statementRanges)
    {
      DocumentChecksum = documentChecksum;
      StatementRanges = statementRanges.ToList();
    }

    public DocumentChecksum DocumentChecksum { get; }
    public IList<PdbStatementRange> StatementRanges { get; }
  }

  public interface IStatementTextRange
  {
    JetBrains.Util.TextRange TextRange { get; }
    StatementId StatementId { get; }
    /// <summary>False once an edit has touched the statement's text.</summary>
    bool IsValid { get; }
    IList<StatementTextRange> NestedStatements { get; }
  }

  /// <summary>A statement's range in a document's text, moved or invalidated by the edits made since.</summary>
  public sealed class StatementTextRange : IStatementTextRange
  {
    public StatementTextRange(JetBrains.Util.TextRange textRange, StatementId statementId, bool isValid, IList<StatementTextRange> nestedStatements)
    {
      TextRange = textRange;
      StatementId = statementId;
      IsValid = isValid;
      NestedStatements = nestedStatements;
    }

    public JetBrains.Util.TextRange TextRange { get; set; }
    public StatementId StatementId { get; }
    public bool IsValid { get; set; }
    public IList<StatementTextRange> NestedStatements { get; }

    public override string ToString() => StatementId + " [" + TextRange.StartOffset + ", " + TextRange.EndOffset + ")" + (IsValid ? "" : " modified");
  }

  /// <summary>Which compiled assembly the document's code is looked up in.</summary>
  public sealed class DocumentContext
  {
    public DocumentContext(string projectOutputAssemblyName, TargetFrameworkId targetFrameworkId)
    {
      ProjectOutputAssemblyName = projectOutputAssemblyName;
      TargetFrameworkId = targetFrameworkId;
    }

    public string ProjectOutputAssemblyName { get; }
    public TargetFrameworkId TargetFrameworkId { get; }
  }

  public interface IPdbStatementRangesProvider
  {
    /// <summary>The statements of the document in each PDB of the snapshot that has it (the context's assembly first).</summary>
    Task<IEnumerable<DocumentPdbStatementRanges>> GetRanges(string documentPath, DocumentContext documentContext);
    ISimpleSignal RangesChanged { get; }
  }

  public enum CoverageInfoType { CoveredStatements, UncoverableStatements }

  /// <summary>Statements of a method: with <see cref="CoverageInfoType.CoveredStatements"/> those covered, else those not.</summary>
  public sealed class StatementsCoverageInfo
  {
    public StatementsCoverageInfo(CoverageInfoType infoType, IEnumerable<int> statementIndices, bool outdated)
    {
      InfoType = infoType;
      StatementIndices = statementIndices.ToArray();
      Outdated = outdated;
    }

    public CoverageInfoType InfoType { get; }
    public int[] StatementIndices { get; }
    public bool Outdated { get; }

    public bool StatementIsCovered(int statementIndex) => StatementIndices.Contains(statementIndex) == (InfoType == CoverageInfoType.CoveredStatements);
  }

  public sealed class MethodCoverageInfo
  {
    public MethodCoverageInfo(CoverageNodeId methodNodeId, StatementsCoverageInfo statementsCoverageInfo)
    {
      MethodNodeId = methodNodeId;
      StatementsCoverageInfo = statementsCoverageInfo;
    }

    public CoverageNodeId MethodNodeId { get; }
    public StatementsCoverageInfo StatementsCoverageInfo { get; }
  }

  public interface IDocumentStatementsCoverageProvider
  {
    /// <summary>The coverage of the statements of the methods in the document; of the given tests only, when given.</summary>
    Task<IEnumerable<MethodCoverageInfo>> GetStatementsCoverage(string documentPath, string[] testIds);
  }
}

namespace JetBrains.velriRo.Workspace.Contract.UnitTesting
{
  /// <summary>Which tests' coverage the coverage tree counts: all the snapshot's, a session's, or some tests of a session.</summary>
  public interface IUnitTestsCoverageTreeConfigurator
  {
    Task SetTotalGroupAsActiveAsync();
    /// <param name="sessionId">null for no session: nothing is counted as covered</param>
    Task SetUnitTestSessionTotalGroupAsActiveAsync(string sessionId);
    Task SetActiveElementsAsync(string sessionId, JetBrains.ReSharper.TaskRunnerFramework.UnitTestPersistentElementId[] elementIds);
  }

  /// <summary>Adds to and removes from the solution's cumulative snapshot, one task after the other.</summary>
  public interface ICumulativeSnapshotUpdater
  {
    /// <summary>Completes once the tasks started so far have.</summary>
    Task WhenIdle();
    /// <summary>Takes the statements of the assemblies (not yet covered) into the snapshot, as the filters leave them.</summary>
    /// <returns>true when data was replaced (an assembly rebuilt), false when only added</returns>
    Task<bool> AddDataFromAssembliesAsync(ProgressId progressId, string[] assemblyPaths, CoverageFilterSet coverageFilters, AttributeFilterSet attributeFilters);
    Task ApplyFiltersAsync(ProgressId progressId, CoverageFilterSet coverageFilters, AttributeFilterSet attributeFilters);
    /// <summary>Whether an assembly's data is matched to the snapshot's by its name alone, whatever framework it was built for.</summary>
    IProperty<bool> IgnoreTargetFrameworksWhenMatchingModules { get; }
    /// <summary>Adds the coverage of a run's snapshot, which measured the test alone, as that test's coverage.</summary>
    Task AddSnapshotAsync(ProgressId progressId, string snapshotPath, UnitTestSessionTestId coveringTest);
    /// <summary>Adds the coverage of the core's raw snapshots, each group of them measuring the tests the map names, run in the
    /// session (none for the empty id).</summary>
    /// <param name="ignoreTargetFrameworks">whether an assembly is matched by its name alone (Unity builds its own)</param>
    Task AddDataFromRawSnapshotsAsync(ProgressId progressId, string[] rawSnapshotPaths, string sessionId,
      IReadOnlyDictionary<string, JetBrains.ReSharper.TaskRunnerFramework.UnitTestPersistentElementId[]> groupNamesToElementIds, bool ignoreTargetFrameworks);
    /// <summary>Drops the coverage of the tests of sessions other than these (that of tests of no session stays).</summary>
    Task RemoveInvalidSessionsDataAsync(ProgressId progressId, string[] validSessionIds);
    Task RemoveElementsDataAsync(ProgressId progressId, string sessionId, JetBrains.ReSharper.TaskRunnerFramework.UnitTestPersistentElementId[] elementIds);
    Task RemoveSessionDataAsync(ProgressId progressId, string sessionId);
  }

  /// <summary>Whether the snapshot holds up-to-date coverage of tests, told as the rule with its exceptions: all up to
  /// date but those listed, or none but those listed.</summary>
  public sealed class TestsCoverageDataStatus
  {
    public TestsCoverageDataStatus(bool coverageDataIsUpToDate, IEnumerable<JetBrains.ReSharper.TaskRunnerFramework.UnitTestPersistentElementId> excludingElementIds)
    {
      CoverageDataIsUpToDate = coverageDataIsUpToDate;
      ExcludingElementIds = excludingElementIds.ToArray();
    }

    public bool CoverageDataIsUpToDate { get; }
    public JetBrains.ReSharper.TaskRunnerFramework.UnitTestPersistentElementId[] ExcludingElementIds { get; }
  }

  /// <summary>Tells which tests of a session the snapshot holds up-to-date coverage of.</summary>
  public interface ITestsCoverageDataStatusChecker
  {
    Task<TestsCoverageDataStatus> CheckStatus(string sessionId, JetBrains.ReSharper.TaskRunnerFramework.UnitTestPersistentElementId[] elementIds);
    /// <summary>Fires when the snapshot's coverage of tests changed.</summary>
    JetBrains.DataFlow.ISimpleSignal CoverageDataChanged { get; }
  }

  /// <summary>A test as a session ran it, by the test's persistent id.</summary>
  public sealed class UnitTestSessionTestId : IEquatable<UnitTestSessionTestId>
  {
    public UnitTestSessionTestId(string sessionId, JetBrains.ReSharper.TaskRunnerFramework.UnitTestPersistentElementId persistentElementId)
    {
      SessionId = sessionId;
      PersistentElementId = persistentElementId;
    }

    public string SessionId { get; }
    public JetBrains.ReSharper.TaskRunnerFramework.UnitTestPersistentElementId PersistentElementId { get; }

    public override string ToString() => SessionId + "/" + PersistentElementId;

    public static UnitTestSessionTestId Parse(string text) =>
      new UnitTestSessionTestId(text.Substring(0, text.IndexOf('/')), JetBrains.ReSharper.TaskRunnerFramework.UnitTestPersistentElementId.Parse(text.Substring(text.IndexOf('/') + 1)));

    public bool Equals(UnitTestSessionTestId other) => other != null && ToString() == other.ToString();
    public override bool Equals(object obj) => Equals(obj as UnitTestSessionTestId);
    public override int GetHashCode() => ToString().GetHashCode();
  }
}

namespace JetBrains.velriRo.Workspace.Contract.DocumentsMarkup.ReverseCoverage
{
  using JetBrains.velriRo.Workspace.Contract.Reactive;
  using JetBrains.velriRo.Workspace.Contract.UnitTesting;

  /// <summary>What one test covered of the methods of a document.</summary>
  public sealed class TestCoverageInfo
  {
    public TestCoverageInfo(UnitTestSessionTestId sessionTestId, IEnumerable<MethodCoverageInfo> methodsCoverageInfo)
    {
      SessionTestId = sessionTestId;
      MethodsCoverageInfo = methodsCoverageInfo.ToList();
    }

    public UnitTestSessionTestId SessionTestId { get; }
    public IList<MethodCoverageInfo> MethodsCoverageInfo { get; }
  }

  /// <summary>Which tests covered the code of a document, where the snapshot measured tests one by one.</summary>
  public interface IDocumentReverseCoverageProvider
  {
    IReadonlyReactiveProperty<bool> IsPerTestInfoAvailable { get; }
    /// <summary>For each test that covered methods of the document (of the given tests only, when given), what it covered.</summary>
    Task<IEnumerable<TestCoverageInfo>> GetTestsCoverageInfo(string documentPath, string[] testIds);
  }
}

namespace JetBrains.velriRo.DataAccess.SnapshotCore.Dal.Interface
{
  using JetBrains.Profiler.Snapshot.Interface.Storage;

  public interface ICoverageSnapshotManager
  {
    /// <summary>Deletes the snapshot and what is kept beside it; false when it could not.</summary>
    bool TryDelete(FileSystemStorageDescriptor descriptor);
  }
}

namespace JetBrains.Profiler.Snapshot.Interface.Storage
{
  /// <summary>A snapshot kept in a file.</summary>
  public sealed class FileSystemStorageDescriptor
  {
    public FileSystemStorageDescriptor(JetBrains.Util.FileSystemPath indexFile) { IndexFile = indexFile; }

    public JetBrains.Util.FileSystemPath IndexFile { get; }
  }
}

namespace JetBrains.velriRo.Workspace.Contract.SolutionBasedCoverageTree
{
  public sealed class ProjectOutputAssembly
  {
    public ProjectOutputAssembly(string assemblyName, TargetFrameworkId targetFrameworkId)
    {
      AssemblyName = assemblyName;
      TargetFrameworkId = targetFrameworkId;
    }

    public string AssemblyName { get; }
    public TargetFrameworkId TargetFrameworkId { get; }
  }

  public sealed class SolutionFolderNode
  {
    public SolutionFolderNode(string id, string parentId, string name)
    {
      Id = id;
      ParentId = parentId;
      Name = name;
    }

    public string Id { get; }
    public string ParentId { get; }
    public string Name { get; }
  }

  /// <summary>Groups the snapshot's assemblies under the solution's folders and projects.</summary>
  public interface ISolutionBasedCoverageTreeBuilder
  {
    Task RebuildTree(IList<SolutionFolderNode> solutionFolders, IList<ProjectNode> projects);
    Task AddOrUpdateSolutionFolderNode(string id, SolutionFolderNode node);
    Task AddOrUpdateProjectNode(string id, ProjectNode node);
    Task RemoveSolutionNode(string id);
    void ResetTree();
  }

  /// <summary>A project of the solution, under its folder (if any), with the assemblies it builds.</summary>
  public sealed class ProjectNode
  {
    public ProjectNode(string id, string parentId, string name, ProjectOutputAssembly[] outputAssemblies)
    {
      Id = id;
      ParentId = parentId;
      Name = name;
      OutputAssemblies = outputAssemblies;
    }

    public string Id { get; }
    public string ParentId { get; }
    public string Name { get; }
    public ProjectOutputAssembly[] OutputAssemblies { get; }
  }
}

namespace JetBrains.velriRo.Workspace.Contract.SourceCodeMapping
{
  using JetBrains.Util.Dotnet.TargetFrameworkIds;
  using JetBrains.velriRo.Workspace.Contract.CoverageTree;

  /// <summary>A lambda or local function on the way from a member to the code: its signature, and its name (a local
  /// function) or its index among the member's lambdas (a lambda).</summary>
  public sealed class NestedFunctionInfo
  {
    public string Signature { get; set; }
    public string ShortName { get; set; }
    public int? Index { get; set; }

    public override string ToString() => (ShortName ?? "lambda#" + Index) + Signature;
  }

  /// <summary>Where code is, as names: the assembly, the namespace, the types (outer first), the member, its signature
  /// and the nested functions on the way.</summary>
  public sealed class SourceCodeInfo
  {
    public string AssemblyName { get; set; }
    public TargetFrameworkId TargetFrameworkId { get; set; }
    public string NamespaceName { get; set; }
    public string[] TypeNames { get; set; }
    public string TypeMemberName { get; set; }
    public string MethodSignature { get; set; }
    public string ExplicitlyImplementedInterfaceSignature { get; set; }
    public NestedFunctionInfo[] NestedFunctionsPath { get; set; }

    /// <summary>"Ns.Outer+Inner", as metadata names the type.</summary>
    public string TypeFullName => (string.IsNullOrEmpty(NamespaceName) ? "" : NamespaceName + ".") + string.Join("+", TypeNames ?? new string[0]);

    public override string ToString() => TypeFullName + (TypeMemberName == null ? "" : "." + TypeMemberName + MethodSignature);
  }

  public sealed class SourceCodeInfoEqualityComparer : IEqualityComparer<SourceCodeInfo>
  {
    /// <summary>Equal in every name.</summary>
    public static readonly SourceCodeInfoEqualityComparer Full = new SourceCodeInfoEqualityComparer();

    private static string Key(SourceCodeInfo info) => string.Join("|", info.AssemblyName, info.TargetFrameworkId?.UniqueString, info.TypeFullName,
      info.TypeMemberName, info.MethodSignature, info.ExplicitlyImplementedInterfaceSignature, string.Join(";", (info.NestedFunctionsPath ?? new NestedFunctionInfo[0]).Select(n => n.ToString())));

    public bool Equals(SourceCodeInfo x, SourceCodeInfo y) => ReferenceEquals(x, y) || x != null && y != null && Key(x) == Key(y);
    public int GetHashCode(SourceCodeInfo obj) => Key(obj).GetHashCode();
  }

  /// <summary>Finds the node of the coverage tree that holds the code.</summary>
  public interface ISourceCodeToCoverageTreeMapper
  {
    /// <returns>the node, the default id when the tree has none for the code</returns>
    Task<CoverageNodeId> TryFindCoverageNode(SourceCodeInfo sourceCodeInfo);
  }

  /// <summary>The code that a node of the coverage tree stands for.</summary>
  public interface ICoverageNodesSourceCodeInfoProvider
  {
    /// <returns>null for a node of no code of its own (an assembly, a namespace)</returns>
    Task<SourceCodeInfo> TryGetSourceCodeInfo(CoverageNodeId nodeId);
  }
}

namespace JetBrains.velriRo.Workspace.Contract.CoverageTreeReverseCoverage
{
  using JetBrains.velriRo.Workspace.Contract.CoverageTree;
  using JetBrains.velriRo.Workspace.Contract.UnitTesting;

  /// <summary>Which tests covered the code of a node of the tree, where the snapshot measured tests one by one.</summary>
  public interface ICoverageTreeReverseCoverageProvider
  {
    Task<IEnumerable<UnitTestSessionTestId>> GetTestsCoveringNode(CoverageNodeId nodeId);
  }
}
