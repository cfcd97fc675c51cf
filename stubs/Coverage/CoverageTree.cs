// Stand-in for the coverage engine's coverage tree model: assemblies, namespaces, types and methods of a snapshot with the
// statements each covers, computed from the snapshot's data as the filters of the workspace leave it (nodes excluded by
// hand, target frameworks, documents); with the quick search, the runtime filters made from nodes, and the reports.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Util.Dotnet.TargetFrameworkIds;
using JetBrains.velriRo.Shared.CoverageTree;
using JetBrains.velriRo.Workspace.Contract.CoverageAnalysis;
using JetBrains.velriRo.Workspace.Contract.CoverageTree;
using JetBrains.velriRo.Workspace.Contract.DocumentsMarkup;
using JetBrains.velriRo.Workspace.Contract.CoverageTreeQuickSearch;
using JetBrains.velriRo.Workspace.Contract.DocumentsMarkup.PathMapping;
using JetBrains.velriRo.Workspace.Contract.DocumentsMarkup.ReverseCoverage;
using JetBrains.velriRo.Workspace.Contract.UnitTesting;
using JetBrains.velriRo.Workspace.Contract.Filtering;
using JetBrains.velriRo.Workspace.Contract.Filtering.TargetFrameworkFilter;
using JetBrains.velriRo.Workspace.Contract.Grouping;
using JetBrains.velriRo.Workspace.Contract.Infrastructure;
using JetBrains.velriRo.Workspace.Contract.Reactive;
using JetBrains.velriRo.Workspace.Contract.Reporting;
using JetBrains.velriRo.Workspace.Contract.SnapshotCore;
using JetBrains.velriRo.Workspace.Contract.SolutionBasedCoverageTree;
using JetBrains.velriRo.Workspace.Contract.WorkspaceCore;

namespace JetBrains.velriRo.Engine
{
  public sealed class CoverageTreeNode
  {
    public CoverageNodeId Id;
    public CoverageTreeNode Parent;
    public CoverageNodeKind Kind;
    public string Name;
    /// <summary>What a runtime filter names: assembly, class and function masks.</summary>
    public string Assembly, Class, Function;
    public readonly List<CoverageTreeNode> Children = new List<CoverageTreeNode>();
    public readonly List<SnapshotStatement> Statements = new List<SnapshotStatement>();

    public IEnumerable<CoverageTreeNode> SelfAndDescendants => new[] { this }.Concat(Children.SelectMany(c => c.SelfAndDescendants));
    public IEnumerable<SnapshotStatement> AllStatements => SelfAndDescendants.SelectMany(n => n.Statements);
  }

  /// <summary>The services of a snapshot open in a workspace: its tree and what filters, searches and reports it.</summary>
  public sealed class CoverageSnapshotModel : ICoverageTreeStructureProvider, IManualNodesFilterConfigurator, ICoverageFiltersFactory,
    ITargetFrameworkFilterConfigurator, INamespaceGroupingConfigurator, IDocumentsFilterConfigurator, IAutoPropertiesFilterConfigurator,
    ICoverageTreeQuickSearchService, IPathMappingRootConsumer, ISnapshotLocationProvider, IWorkspacePresentableNameManager,
    IHtmlReportBuilder, IJsonReportBuilder, IXmlReportBuilder, IDetailedXmlReportBuilder, INDependReportBuilder,
    ICoverageDetailsProvider, IPdbStatementRangesProvider, IDocumentStatementsCoverageProvider, ISolutionBasedCoverageTreeBuilder,
    IDocumentReverseCoverageProvider, ITestsCoverageDataStatusChecker, JetBrains.velriRo.Workspace.Contract.SourceCodeMapping.ISourceCodeToCoverageTreeMapper,
    JetBrains.velriRo.Workspace.Contract.SourceCodeMapping.ICoverageNodesSourceCodeInfoProvider,
    JetBrains.velriRo.Workspace.Contract.CoverageTreeReverseCoverage.ICoverageTreeReverseCoverageProvider,
    IUnitTestsCoverageTreeConfigurator, ISnapshotSaver
  {
    private readonly ReactiveProperty<bool> myIsPerTestInfoAvailable = new ReactiveProperty<bool> { Value = false };
    private readonly Dictionary<string, SolutionFolderNode> myFolders = new Dictionary<string, SolutionFolderNode>();
    private readonly Dictionary<string, ProjectNode> myProjects = new Dictionary<string, ProjectNode>();
    private readonly Dictionary<SnapshotMethod, CoverageTreeNode> myMethodNodes = new Dictionary<SnapshotMethod, CoverageTreeNode>();
    private readonly Dictionary<string, CoverageNodeId> myIds = new Dictionary<string, CoverageNodeId>();
    private readonly HashSet<CoverageNodeId> myExcluded = new HashSet<CoverageNodeId>();
    private readonly HashSet<string> myExcludedFrameworks = new HashSet<string>();
    private readonly ReactiveProperty<bool> myHasExcludedNodes = new ReactiveProperty<bool> { Value = false };
    private readonly ReactiveProperty<bool> myHasExcludedDocuments = new ReactiveProperty<bool> { Value = false };
    private readonly ReactiveProperty<string> myName = new ReactiveProperty<string>();
    private string[] myDocumentMasks = new string[0];
    private CoverageTreeNode myRoot;
    /// <summary>Whether the tests counted (all, by default) covered a statement.</summary>
    private Func<SnapshotStatement, bool> myCovered = statement => statement.Hits > 0;

    public CoverageSnapshotModel(Lifetime lifetime, CoverageSnapshot snapshot, string location)
    {
      Snapshot = snapshot;
      SnapshotLocation = new Property<string>(lifetime, "SnapshotLocation", location);
      myName.Value = Path.GetFileNameWithoutExtension(location);
      GroupingEnabled = new Property<bool>(lifetime, "GroupingEnabled", true);
      AllTargetFrameworks = new Property<TargetFrameworkId[]>(lifetime, "AllTargetFrameworks");
      StructureChanged = new SimpleSignal(lifetime, "StructureChanged");
      DetailsChanged = new SimpleSignal(lifetime, "DetailsChanged");
      RangesChanged = new SimpleSignal(lifetime, "RangesChanged");
      GroupingEnabled.Change.Advise(lifetime, _ => Rebuild());
      Rebuild();
    }

    public ISimpleSignal StructureChanged { get; }
    public ISimpleSignal DetailsChanged { get; }
    public ISimpleSignal RangesChanged { get; }

    public CoverageSnapshot Snapshot { get; }
    public IProperty<string> SnapshotLocation { get; }
    public IReadonlyReactiveProperty<string> PresentableName => myName;
    public IProperty<bool> GroupingEnabled { get; }
    public IProperty<TargetFrameworkId[]> AllTargetFrameworks { get; }
    public string PathMappingRoot { get; private set; }
    public CoverageTreeNode Root => myRoot;

    /// <summary>Tells that the snapshot's data changed (a run added, data removed).</summary>
    public event Action Changed;

    /// <summary>Builds the tree again from the snapshot's data.</summary>
    public void Rebuild()
    {
      // one rebuild at a time: the snapshot's updates and the solution's structure come on threads of their own
      lock (myIds) RebuildTree();
      Changed?.Invoke();
      StructureChanged?.Fire(JetBrains.Core.Unit.Instance);
      DetailsChanged?.Fire(JetBrains.Core.Unit.Instance);
    }

    private void RebuildTree()
    {
      var root = Node(null, CoverageNodeKind.Root, "root", "All");
      // the solution's folders and projects, when the IDE has told them, hold the assemblies the projects build
      var solutionNodes = new Dictionary<string, CoverageTreeNode>();
      CoverageTreeNode SolutionNode(string id)
      {
        if (id == null) return root;
        if (solutionNodes.TryGetValue(id, out var node)) return node;
        if (myFolders.TryGetValue(id, out var folder))
          return solutionNodes[id] = Node(SolutionNode(folder.ParentId), SolutionBasedCoverageNodeKind.SolutionFolder, "F:" + id, folder.Name);
        var project = myProjects[id];
        return solutionNodes[id] = Node(SolutionNode(project.ParentId), SolutionBasedCoverageNodeKind.Project, "P:" + id, project.Name);
      }
      foreach (var assembly in Snapshot.Assemblies.Where(a => !myExcludedFrameworks.Contains(a.TargetFramework)))
      {
        var several = Snapshot.Assemblies.Count(a => a.Name == assembly.Name) > 1;
        var project = myProjects.Values.FirstOrDefault(p => p.OutputAssemblies.Any(o => o.AssemblyName == assembly.Name));
        var assemblyNode = Node(project == null ? root : SolutionNode(project.Id), CoverageNodeKind.Assembly, "A:" + assembly.Name + "|" + assembly.TargetFramework,
          several ? assembly.Name + " (" + assembly.TargetFramework + ")" : assembly.Name);
        assemblyNode.Assembly = assembly.Name;
        foreach (var type in assembly.Types.OrderBy(t => t.FullName))
        {
          var parent = assemblyNode;
          if (GroupingEnabled.Value && type.Namespace.Length > 0)
            parent = parent.Children.FirstOrDefault(n => n.Kind == CoverageNodeKind.Namespace && n.Name == type.Namespace)
                     ?? Node(parent, CoverageNodeKind.Namespace, "N:" + assembly.Name + "|" + assembly.TargetFramework + "|" + type.Namespace, type.Namespace, assembly.Name, type.Namespace + ".*");
          var typeNode = Node(parent, CoverageNodeKind.Type, "T:" + assembly.Name + "|" + assembly.TargetFramework + "|" + type.FullName,
            GroupingEnabled.Value ? type.Name : type.FullName, assembly.Name, type.FullName);
          foreach (var method in type.Methods)
          {
            var methodNode = Node(typeNode, CoverageNodeKind.Method, typeNode.Id.Value + ":" + method.Name, method.Name, assembly.Name, type.FullName, method.Name);
            myMethodNodes[method] = methodNode;
            methodNode.Statements.AddRange(method.Statements.Where(s => !IsDocumentExcluded(s.Document.Path)));
          }
        }
      }
      myRoot = root;
      foreach (var gone in myMethodNodes.Where(pair => !root.SelfAndDescendants.Contains(pair.Value)).ToList()) myMethodNodes.Remove(gone.Key);
      AllTargetFrameworks.Value = Snapshot.Assemblies.Select(a => a.TargetFramework).Distinct().OrderBy(f => f).Select(TargetFrameworkId.Create).ToArray();
      myHasExcludedDocuments.Value = Snapshot.Statements.Any(s => IsDocumentExcluded(s.Document.Path));
      myIsPerTestInfoAvailable.Value = Snapshot.Tests.Count > 0;
    }

    public Task RebuildTree(IList<SolutionFolderNode> solutionFolders, IList<ProjectNode> projects)
    {
      myFolders.Clear();
      myProjects.Clear();
      foreach (var folder in solutionFolders) myFolders[folder.Id] = folder;
      foreach (var project in projects) myProjects[project.Id] = project;
      Rebuild();
      return Task.CompletedTask;
    }

    public Task AddOrUpdateSolutionFolderNode(string id, SolutionFolderNode node)
    {
      myFolders[id] = node;
      Rebuild();
      return Task.CompletedTask;
    }

    public Task AddOrUpdateProjectNode(string id, ProjectNode node)
    {
      myProjects[id] = node;
      Rebuild();
      return Task.CompletedTask;
    }

    public Task RemoveSolutionNode(string id)
    {
      myFolders.Remove(id);
      myProjects.Remove(id);
      Rebuild();
      return Task.CompletedTask;
    }

    public void ResetTree()
    {
      myFolders.Clear();
      myProjects.Clear();
      Rebuild();
    }

    /// <summary>The methods with statements in the document, by the assembly they are in (the context's first).</summary>
    private IEnumerable<(SnapshotAssembly Assembly, SnapshotDocument Document, List<(CoverageTreeNode Node, SnapshotMethod Method)> Methods)> InDocument(string documentPath, string assemblyName) =>
      Snapshot.Assemblies.OrderBy(a => a.Name == assemblyName ? 0 : 1)
        .SelectMany(a => a.Documents.Where(d => string.Equals(Path.GetFullPath(d.Path), Path.GetFullPath(documentPath), StringComparison.Ordinal)).Select(d => (a, d,
          a.Types.SelectMany(t => t.Methods).Where(m => myMethodNodes.ContainsKey(m) && m.Statements.Any(st => st.Document == d))
            .Select(m => (myMethodNodes[m], m)).ToList())));

    public Task<IEnumerable<DocumentPdbStatementRanges>> GetRanges(string documentPath, DocumentContext documentContext) =>
      Task.FromResult<IEnumerable<DocumentPdbStatementRanges>>(InDocument(documentPath, documentContext?.ProjectOutputAssemblyName)
        .Select(d => new DocumentPdbStatementRanges(new DocumentChecksum(d.Document.ChecksumAlgorithm, d.Document.Checksum),
          d.Methods.SelectMany(m => m.Method.Statements.Select((st, index) => (st, index)).Where(x => x.st.Document == d.Document)
            .Select(x => new PdbStatementRange(new PdbTextRange(x.st.StartLine, x.st.StartColumn, x.st.EndLine, x.st.EndColumn), new StatementId(m.Node.Id, x.index))))))
        .ToList());

    public Task<IEnumerable<MethodCoverageInfo>> GetStatementsCoverage(string documentPath, string[] testIds) =>
      Task.FromResult<IEnumerable<MethodCoverageInfo>>(InDocument(documentPath, null).SelectMany(d => d.Methods)
        .Select(m => new MethodCoverageInfo(m.Node.Id, new StatementsCoverageInfo(CoverageInfoType.CoveredStatements,
          m.Method.Statements.Select((st, index) => (st, index))
            .Where(x => testIds == null ? x.st.Hits > 0 : x.st.Tests.Overlaps(testIds)).Select(x => x.index), false)))
        .ToList());

    public IReadonlyReactiveProperty<bool> IsPerTestInfoAvailable => myIsPerTestInfoAvailable;

    public ISimpleSignal CoverageDataChanged => DetailsChanged;

    /// <summary>The node of the code's type, or of its member (a method, or the accessor of a property: the snapshot's
    /// methods hold their lambdas and overloads).</summary>
    public Task<CoverageNodeId> TryFindCoverageNode(JetBrains.velriRo.Workspace.Contract.SourceCodeMapping.SourceCodeInfo info)
    {
      var type = myRoot.SelfAndDescendants.FirstOrDefault(n => n.Kind == CoverageNodeKind.Type && n.Class == info.TypeFullName &&
        (info.AssemblyName == null || n.Assembly == info.AssemblyName));
      var member = info.TypeMemberName == null ? null : type?.Children.FirstOrDefault(n => n.Function == info.TypeMemberName ||
        n.Function == "get_" + info.TypeMemberName || n.Function == "set_" + info.TypeMemberName);
      return Task.FromResult((info.TypeMemberName == null ? type : member)?.Id ?? default);
    }

    public Task<JetBrains.velriRo.Workspace.Contract.SourceCodeMapping.SourceCodeInfo> TryGetSourceCodeInfo(CoverageNodeId nodeId)
    {
      var node = myRoot.SelfAndDescendants.FirstOrDefault(n => n.Id == nodeId);
      if (node == null || node.Kind != CoverageNodeKind.Type && node.Kind != CoverageNodeKind.Method) return Task.FromResult<JetBrains.velriRo.Workspace.Contract.SourceCodeMapping.SourceCodeInfo>(null);
      var dot = node.Class.LastIndexOf('.');
      return Task.FromResult(new JetBrains.velriRo.Workspace.Contract.SourceCodeMapping.SourceCodeInfo
      {
        AssemblyName = node.Assembly, NamespaceName = dot < 0 ? "" : node.Class.Substring(0, dot), TypeNames = node.Class.Substring(dot + 1).Split('+'),
        TypeMemberName = node.Kind == CoverageNodeKind.Method ? node.Function : null
      });
    }

    public Task<IEnumerable<UnitTestSessionTestId>> GetTestsCoveringNode(CoverageNodeId nodeId)
    {
      lock (Snapshot)
        return Task.FromResult<IEnumerable<UnitTestSessionTestId>>((myRoot.SelfAndDescendants.FirstOrDefault(n => n.Id == nodeId)?.AllStatements ?? new SnapshotStatement[0])
          .SelectMany(st => st.Tests).Distinct().Select(UnitTestSessionTestId.Parse).ToList());
    }

    /// <summary>Up to date but the tests the snapshot holds no coverage of (never covered, or their code rebuilt since).</summary>
    public Task<TestsCoverageDataStatus> CheckStatus(string sessionId, JetBrains.ReSharper.TaskRunnerFramework.UnitTestPersistentElementId[] elementIds)
    {
      lock (Snapshot)
        return Task.FromResult(new TestsCoverageDataStatus(true,
          elementIds.Where(id => !Snapshot.Tests.ContainsKey(new UnitTestSessionTestId(sessionId, id).ToString())).ToList()));
    }

    public Task<IEnumerable<TestCoverageInfo>> GetTestsCoverageInfo(string documentPath, string[] testIds)
    {
      var methods = InDocument(documentPath, null).SelectMany(d => d.Methods).ToList();
      return Task.FromResult<IEnumerable<TestCoverageInfo>>(methods.SelectMany(m => m.Method.Statements.SelectMany(st => st.Tests)).Distinct()
        .Where(test => testIds == null || testIds.Contains(test))
        .Select(test => new TestCoverageInfo(UnitTestSessionTestId.Parse(test), methods.Where(m => m.Method.Statements.Any(st => st.Tests.Contains(test)))
          .Select(m => new MethodCoverageInfo(m.Node.Id, new StatementsCoverageInfo(CoverageInfoType.CoveredStatements,
            m.Method.Statements.Select((st, index) => (st, index)).Where(x => x.st.Tests.Contains(test)).Select(x => x.index), false)))))
        .ToList());
    }

    private CoverageTreeNode Node(CoverageTreeNode parent, CoverageNodeKind kind, string key, string name, string assembly = null, string @class = "*", string function = "*")
    {
      if (!myIds.TryGetValue(key, out var id)) myIds[key] = id = new CoverageNodeId(myIds.Count + 1);
      var node = new CoverageTreeNode { Id = id, Parent = parent, Kind = kind, Name = name, Assembly = assembly, Class = @class, Function = function };
      parent?.Children.Add(node);
      return node;
    }

    private bool IsDocumentExcluded(string path) =>
      myDocumentMasks.Any(mask => Regex.IsMatch(path, "^" + Regex.Escape(mask).Replace("\\*", ".*").Replace("\\?", ".") + "$"));

    public CoverageTreeNode Find(CoverageNodeId id) => myRoot.SelfAndDescendants.FirstOrDefault(n => n.Id == id);

    /// <summary>The nodes shown: those not excluded by hand, nor under an excluded one.</summary>
    public IEnumerable<CoverageTreeNode> Shown(CoverageTreeNode node) => node.Children.Where(c => !myExcluded.Contains(c.Id));

    public NodeInfo Info(CoverageTreeNode node)
    {
      var statements = ShownStatements(node).ToList();
      return new NodeInfo(node.Id, node.Parent?.Id, node.Kind, node.Name, statements.Count(myCovered), statements.Count, Shown(node).Any());
    }

    public Task SetTotalGroupAsActiveAsync() => CountCoverageOf(statement => statement.Hits > 0);

    public Task SetUnitTestSessionTotalGroupAsActiveAsync(string sessionId) =>
      CountCoverageOf(statement => statement.Tests.Any(test => sessionId != null && UnitTestSessionTestId.Parse(test).SessionId == sessionId));

    public Task SetActiveElementsAsync(string sessionId, JetBrains.ReSharper.TaskRunnerFramework.UnitTestPersistentElementId[] elementIds)
    {
      var tests = new HashSet<string>(elementIds.Select(id => new UnitTestSessionTestId(sessionId, id).ToString()));
      return CountCoverageOf(statement => statement.Tests.Overlaps(tests));
    }

    private Task CountCoverageOf(Func<SnapshotStatement, bool> covered)
    {
      myCovered = covered;
      DetailsChanged.Fire(JetBrains.Core.Unit.Instance);
      return Task.CompletedTask;
    }

    public Task SaveSnapshotAsync(string path, ProgressId progressId) => Task.Run(() => { lock (Snapshot) Snapshot.Save(path); });

    private CoverageDetails Details(CoverageTreeNode node)
    {
      var info = Info(node);
      return new CoverageDetails(info.CoveredStatements, info.TotalStatements);
    }

    /// <summary>The node if the tree shows it (it is not excluded, nor under an excluded one).</summary>
    private CoverageTreeNode FindShown(CoverageNodeId id)
    {
      var node = Find(id);
      return node != null && Ancestors(node).Prepend(node).All(n => !myExcluded.Contains(n.Id)) ? node : null;
    }

    public Task<NodeInfo> GetRootNodeInfo() => Task.FromResult(Info(myRoot));
    public Task<NodeInfo> GetNodeInfo(CoverageNodeId nodeId) => Task.FromResult(FindShown(nodeId) is { } node ? Info(node) : null);
    public Task<NodeInfo[]> GetChildInfos(CoverageNodeId nodeId) => GetChildrenAsync(nodeId);
    public Task<CoverageNodeId[]> GetParentIds(CoverageNodeId nodeId) =>
      Task.FromResult(FindShown(nodeId) is { } node ? Ancestors(node).Select(n => n.Id).ToArray() : null);
    public Task<int> GetEstimatedNodesCount() => Task.FromResult(myRoot.SelfAndDescendants.Count());
    /// <summary>The tree is rebuilt at once on each change: no change is ever under way.</summary>
    public Task WhenCurrentModificationFinished() => Task.CompletedTask;
    public Task<CoverageDetails> GetRootDetails() => Task.FromResult(Details(myRoot));

    public Task<CoverageDetails[]> GetChildDetails(CoverageNodeId nodeId) =>
      Task.FromResult(FindShown(nodeId) is { } node ? Shown(node).Select(Details).ToArray() : new CoverageDetails[0]);

    public IEnumerable<SnapshotStatement> ShownStatements(CoverageTreeNode node) => node.Statements.Concat(Shown(node).SelectMany(ShownStatements));

    public Task<NodeInfo[]> GetChildrenAsync(CoverageNodeId? parentId)
    {
      var parent = parentId == null ? myRoot : Find(parentId.Value);
      return Task.FromResult(parent == null ? new NodeInfo[0] : Shown(parent).Select(Info).ToArray());
    }

    // nodes excluded by hand
    public IEnumerable<CoverageNodeId> NodesForbiddenForExclude => new[] { myRoot.Id };
    public IEnumerable<CoverageNodeId> NodesForbiddenForExcludeAllExcept => new[] { myRoot.Id };
    public IReadonlyReactiveProperty<bool> HasCurrentlyExcludedNodes => myHasExcludedNodes;
    IReadonlyReactiveProperty<bool> IDocumentsFilterConfigurator.HasCurrentlyExcludedNodes => myHasExcludedDocuments;
    IReadonlyReactiveProperty<bool> IAutoPropertiesFilterConfigurator.HasCurrentlyExcludedNodes { get; } = new ReactiveProperty<bool> { Value = false };

    public Task ExcludeNodes(CoverageNodeId[] nodeIds, ProgressId progressId) => ConfigureFilterAsync(nodeIds, progressId);

    public Task ExcludeAllNodesExcept(CoverageNodeId[] nodeIds, ProgressId progressId)
    {
      var kept = nodeIds.Select(Find).Where(n => n != null).ToList();
      var onPaths = new HashSet<CoverageNodeId>(kept.SelectMany(n => Ancestors(n)).Select(n => n.Id));
      var keptIds = new HashSet<CoverageNodeId>(kept.Select(n => n.Id));
      // every sibling of the path to a kept node goes
      var excluded = onPaths.Select(Find).SelectMany(n => n.Children).Where(c => !onPaths.Contains(c.Id) && !keptIds.Contains(c.Id)).Select(c => c.Id);
      return ConfigureFilterAsync(excluded.ToArray(), progressId);
    }

    private static IEnumerable<CoverageTreeNode> Ancestors(CoverageTreeNode node)
    {
      for (var parent = node.Parent; parent != null; parent = parent.Parent) yield return parent;
    }

    public Task ResetExcludedNodes()
    {
      myExcluded.Clear();
      myHasExcludedNodes.Value = false;
      Changed?.Invoke();
      return Task.CompletedTask;
    }

    public Task<CoverageNodeId[]> GetExcludedNodeIdsFromFilterAsync(CoverageNodeId[] nodeIds) =>
      Task.FromResult(nodeIds.Select(Find).Where(n => n != null).SelectMany(n => n.SelfAndDescendants.Skip(1)).Select(n => n.Id).Distinct().ToArray());

    public Task ConfigureFilterAsync(CoverageNodeId[] nodeIds, ProgressId progressId)
    {
      foreach (var id in nodeIds) myExcluded.Add(id);
      myHasExcludedNodes.Value = myExcluded.Count > 0;
      Changed?.Invoke();
      return Task.CompletedTask;
    }

    public Task<IEnumerable<CoverageFilter>> TryCreateExcludeFiltersByCoverageNode(CoverageNodeId nodeId)
    {
      var node = Find(nodeId);
      if (node == null || node.Assembly == null) return Task.FromResult<IEnumerable<CoverageFilter>>(null);
      return Task.FromResult<IEnumerable<CoverageFilter>>(new[] { new CoverageFilter(node.Assembly, "*", node.Class, node.Function) });
    }

    // target frameworks
    public Task Reset(IEnumerable<TargetFrameworkId> excludedTargetFrameworks)
    {
      myExcludedFrameworks.Clear();
      foreach (var framework in excludedTargetFrameworks) myExcludedFrameworks.Add(Moniker(framework));
      Rebuild();
      return Task.CompletedTask;
    }

    public Task IncludeTargetFramework(TargetFrameworkId targetFramework)
    {
      myExcludedFrameworks.Remove(Moniker(targetFramework));
      Rebuild();
      return Task.CompletedTask;
    }

    public Task ExcludeTargetFramework(TargetFrameworkId targetFramework)
    {
      myExcludedFrameworks.Add(Moniker(targetFramework));
      Rebuild();
      return Task.CompletedTask;
    }

    private string Moniker(TargetFrameworkId id) => Snapshot.Assemblies.Select(a => a.TargetFramework).FirstOrDefault(f => TargetFrameworkId.Create(f).Equals(id)) ?? id.UniqueString;

    public Task SetFilteredDocumentMasks(string[] masks)
    {
      myDocumentMasks = masks;
      Rebuild();
      return Task.CompletedTask;
    }

    public Task SetPathMappingRoot(string root)
    {
      PathMappingRoot = root;
      return Task.CompletedTask;
    }

    /// <summary>The nodes whose name holds the filter's characters in order (case aside), and where.</summary>
    public Task<QuickSearchResult> GetQuickSearchResultAsync(string filter)
    {
      var matching = new List<QuickSearchMatchingNodeInfo>();
      var parents = new HashSet<CoverageNodeId>();
      foreach (var node in myRoot.SelfAndDescendants.Skip(1))
      {
        var indices = new List<int>();
        var at = 0;
        foreach (var c in filter)
        {
          at = node.Name.IndexOf(c.ToString(), at, StringComparison.OrdinalIgnoreCase);
          if (at < 0) break;
          indices.Add(at++);
        }
        if (indices.Count != filter.Length) continue;
        matching.Add(new QuickSearchMatchingNodeInfo(node.Id, indices.ToArray()));
        foreach (var ancestor in Ancestors(node)) parents.Add(ancestor.Id);
      }
      return Task.FromResult(new QuickSearchResult(matching.ToArray(), parents.ToArray()));
    }

    // reports, of the tree as shown
    public Task BuildReport(string fileName, bool includeSensitiveInfo, bool singlePage, string[] additionalInputDirectories,
      CustomWebProxySettings proxySettings, ProgressId progressId)
    {
      var html = new StringBuilder("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>Coverage report</title></head><body>\n<table>\n<tr><th>Element</th><th>Coverage</th><th>Covered</th><th>Total</th></tr>\n");
      foreach (var (node, depth) in Walk(myRoot, 0))
      {
        var info = Info(node);
        html.Append($"<tr><td style=\"padding-left:{depth}em\">{WebUtility.HtmlEncode(node.Name)}</td><td>{info.CoveragePercent}%</td><td>{info.CoveredStatements}</td><td>{info.TotalStatements}</td></tr>\n");
      }
      File.WriteAllText(fileName, html.Append("</table>\n</body></html>\n").ToString());
      return Task.CompletedTask;
    }

    Task IJsonReportBuilder.BuildReport(string fileName, bool includeSensitiveInfo, ProgressId progressId)
    {
      string Json(CoverageTreeNode node)
      {
        var info = Info(node);
        var children = Shown(node).Select(Json).ToList();
        return "{\"Kind\":\"" + node.Kind + "\",\"Name\":\"" + node.Name.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\",\"CoveredStatements\":" + info.CoveredStatements +
               ",\"TotalStatements\":" + info.TotalStatements + ",\"CoveragePercent\":" + info.CoveragePercent +
               (children.Count > 0 ? ",\"Children\":[" + string.Join(",", children) + "]" : "") + "}";
      }
      File.WriteAllText(fileName, Json(myRoot));
      return Task.CompletedTask;
    }

    Task IXmlReportBuilder.BuildReport(string fileName, bool includeSensitiveInfo, ProgressId progressId)
    {
      XmlReport(myRoot, false).Save(fileName);
      return Task.CompletedTask;
    }

    Task IDetailedXmlReportBuilder.BuildReport(string fileName, bool includeSensitiveInfo, ProgressId progressId)
    {
      XmlReport(myRoot, true).Save(fileName);
      return Task.CompletedTask;
    }

    Task INDependReportBuilder.BuildReport(string fileName, bool includeSensitiveInfo, ProgressId progressId)
    {
      new XElement("PartCoverReport", new XAttribute("ver", "4.0"),
        Walk(myRoot, 0).Where(n => n.Node.Kind == CoverageNodeKind.Method).Select(n => new XElement("Method",
          new XAttribute("Assembly", n.Node.Assembly), new XAttribute("Class", n.Node.Class), new XAttribute("Name", n.Node.Function),
          ShownStatements(n.Node).Select(s => new XElement("Point", new XAttribute("Visits", s.Hits), new XAttribute("File", s.Document.Path),
            new XAttribute("StartLine", s.StartLine), new XAttribute("EndLine", s.EndLine))))))
        .Save(fileName);
      return Task.CompletedTask;
    }

    private XElement XmlReport(CoverageTreeNode node, bool statements)
    {
      var info = Info(node);
      return new XElement(node.Kind.ToString(), new XAttribute("Name", node.Name),
        new XAttribute("CoveredStatements", info.CoveredStatements), new XAttribute("TotalStatements", info.TotalStatements),
        new XAttribute("CoveragePercent", info.CoveragePercent),
        statements ? node.Statements.Select(s => new XElement("Statement", new XAttribute("File", s.Document.Path),
          new XAttribute("Line", s.StartLine), new XAttribute("Column", s.StartColumn), new XAttribute("EndLine", s.EndLine),
          new XAttribute("EndColumn", s.EndColumn), new XAttribute("Covered", s.Hits > 0))) : null,
        Shown(node).Select(child => XmlReport(child, statements)));
    }

    private IEnumerable<(CoverageTreeNode Node, int Depth)> Walk(CoverageTreeNode node, int depth) =>
      new[] { (node, depth) }.Concat(Shown(node).SelectMany(child => Walk(child, depth + 1)));
  }
}
