// Stand-in for ReSharper's PSI (JetBrains.ReSharper.Psi[.Tree|.CSharp.Tree|.Files]): the solution's C# code as a tree of
// nodes with the elements they declare (types, interfaces, methods, constructors, local functions, properties and their
// accessors, fields, events, lambdas), read by Roslyn (Microsoft.CodeAnalysis.CSharp) from the documents of the
// projects' .cs files (read again once a document changes), and found again by their CLR names; the documents' PSI
// files, and the commits that clients of the PSI ask for to read it after documents changed. `PsiCode.cs`: the attributes
// written on the elements, pointers to elements, the members an attribute is written on, attributes added to code.
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.changes;
using JetBrains.DocumentManagers;
using JetBrains.DocumentManagers.impl;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Psi.CSharp.DeclaredElements;
using JetBrains.ReSharper.Psi.Files;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.Util;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace JetBrains.ReSharper.Psi
{
  public interface IClrTypeName
  {
    /// <summary>"Ns.Outer+Inner`1", as metadata names the type.</summary>
    string FullName { get; }
    /// <summary>"Inner`1".</summary>
    string ShortName { get; }
    /// <summary>"Ns", ... of the namespace.</summary>
    IEnumerable<string> NamespaceNames { get; }
    /// <summary>The types, outer first.</summary>
    IEnumerable<ClrTypeNamePart> TypeNames { get; }
  }

  /// <summary>A type's name and its number of type parameters ("Inner" and 1 of "Inner`1").</summary>
  public sealed class ClrTypeNamePart
  {
    public ClrTypeNamePart(string typeName, int typeParametersNumber)
    {
      TypeName = typeName;
      TypeParametersNumber = typeParametersNumber;
    }

    public string TypeName { get; }
    public int TypeParametersNumber { get; }
  }

  public sealed class ClrTypeName : IClrTypeName
  {
    public ClrTypeName(string fullName) { FullName = fullName; }
    public string FullName { get; }
    public string ShortName => FullName.Substring(FullName.LastIndexOfAny(new[] { '.', '+' }) + 1);
    private string TypePart => FullName.Split('+')[0] is var outer && outer.LastIndexOf('.') is var dot && dot >= 0 ? FullName.Substring(dot + 1) : FullName;
    public IEnumerable<string> NamespaceNames => FullName.Length == TypePart.Length ? new string[0] : FullName.Substring(0, FullName.Length - TypePart.Length - 1).Split('.');
    public IEnumerable<ClrTypeNamePart> TypeNames => TypePart.Split('+').Select(name =>
      name.IndexOf('`') is var tick && tick >= 0 ? new ClrTypeNamePart(name.Substring(0, tick), int.Parse(name.Substring(tick + 1))) : new ClrTypeNamePart(name, 0));
    public override string ToString() => FullName;
  }

  /// <summary>The code a declaration belongs to: its project.</summary>
  public interface IPsiModule
  {
    IProject Project { get; }
  }

  public sealed class PredefinedType
  {
    internal PredefinedType(IDeclaredType @void) { Void = @void; }
    public IDeclaredType Void { get; }
  }

  public static class PredefinedTypeExtensions
  {
    public static PredefinedType GetPredefinedType(this IPsiModule module) => new PredefinedType(new PsiServices.NamedType("System.Void"));
  }

  /// <summary>The PSI: the documents' files, and the state of its caches (always ready here).</summary>
  public interface IPsiServices
  {
    PsiFiles Files { get; }
    PsiCachesState CachesState { get; }
  }

  public sealed class PsiCachesState
  {
    public JetBrains.DataFlow.IProperty<bool> IsIdle { get; } = new JetBrains.DataFlow.Property<bool>("PsiCachesState.IsIdle", true);
  }

  /// <summary>A language of PSI files: the known ones (C# here).</summary>
  public class KnownLanguage { }

  [Flags]
  public enum PsiLanguageCategories { None = 0, Primary = 1, Dominant = 2, Secondary = 4, All = Primary | Dominant | Secondary }

  /// <summary>A file of code of a project, as the PSI reads it: its document's text.</summary>
  public interface IPsiSourceFile
  {
    IProjectFile ProjectFile { get; }
    JetBrains.DocumentModel.IDocument Document { get; }
    JetBrains.Metadata.Reader.API.IModuleReferenceResolveContext GetResolveContext();
  }

  /// <summary>The code resolved against every module (here the one compilation of all the solution's code).</summary>
  public sealed class UniversalModuleReferenceContext : JetBrains.Metadata.Reader.API.IModuleReferenceResolveContext
  {
    public static readonly UniversalModuleReferenceContext Instance = new UniversalModuleReferenceContext();
  }

  public static class PsiSourceFileEx
  {
    /// <summary>The source file of the document of a .cs file of the solution, else null.</summary>
    public static IPsiSourceFile GetPsiSourceFile(this JetBrains.DocumentModel.IDocument document, ISolution solution)
    {
      var file = solution.GetComponent<DocumentManager>().TryGetProjectFile(document);
      return file == null || file.Location.ExtensionWithDot != ".cs" ? null : new PsiServices.SourceFile(file, document);
    }
  }

  /// <summary>Visits a tree: before and after each node's interior, which it may skip.</summary>
  public interface IRecursiveElementProcessor
  {
    bool InteriorShouldBeProcessed(ITreeNode element);
    bool ProcessingIsFinished { get; }
    void ProcessBeforeInterior(ITreeNode element);
    void ProcessAfterInterior(ITreeNode element);
  }

  public interface IDeclaredElement
  {
    string ShortName { get; }
    IList<IDeclaration> GetDeclarations();
  }

  public interface ITypeElement : IDeclaredElement
  {
    IClrTypeName GetClrName();
    IEnumerable<ITypeMember> GetMembers();
    IEnumerable<IConstructor> Constructors { get; }
    IPsiModule Module { get; }
  }

  public interface IInterface : ITypeElement { }

  public interface ITypeMember : IDeclaredElement
  {
    ITypeElement GetContainingType();
    bool IsStatic { get; }
    bool IsAbstract { get; }
  }

  public interface IDeclaredType
  {
    IClrTypeName GetClrName();
  }

  public interface IParameter
  {
    string ShortName { get; }
    IDeclaredType Type { get; }
  }

  public interface IParametersOwner : IDeclaredElement
  {
    IList<IParameter> Parameters { get; }
    IDeclaredType ReturnType { get; }
    string[] TypeParameterNames { get; }
  }

  /// <summary>A method, constructor (".ctor", ".cctor") or accessor ("get_Name").</summary>
  public interface IFunction : ITypeMember, IParametersOwner { }

  public interface IMethod : IFunction { }

  /// <summary>An instance (".ctor") or static (".cctor") constructor.</summary>
  public interface IConstructor : IFunction { }

  public interface IProperty : ITypeMember
  {
    IMethod Getter { get; }
    IMethod Setter { get; }
  }

  public interface IField : ITypeMember { }

  /// <summary>A lambda or anonymous method, in the member it is written in.</summary>
  public interface IAnonymousMethod : IParametersOwner
  {
    ITypeElement GetContainingType();
    ITypeMember GetContainingTypeMember();
  }

  /// <summary>Analysis of code for one target framework; here the code is read once for all.</summary>
  public static class CompilationContextCookie
  {
    public static IDisposable GetExplicitUniversalContextIfNotSet() => null;
    public static IDisposable GetOrCreate(JetBrains.Metadata.Reader.API.IModuleReferenceResolveContext context) => null;
  }

  public static class PsiServicesEx
  {
    public static PsiServices GetPsiServices(this ISolution solution) => solution.GetComponent<PsiServices>();
  }

  /// <summary>The code of the solution's projects, read at the first question after a document changed.</summary>
  [SolutionComponent]
  public class PsiServices : IPsiServices
  {
    private readonly ISolution mySolution;
    private readonly DocumentManager myDocumentManager;
    private Lazy<CSharpCompilation> myCompilation;

    public PsiServices(Lifetime lifetime, ISolution solution, DocumentManager documentManager, ChangeManager changeManager)
    {
      mySolution = solution;
      myDocumentManager = documentManager;
      myCompilation = new Lazy<CSharpCompilation>(Compile);
      changeManager.Changed2.Advise(lifetime, args =>
      {
        if (args.ChangeMap.GetChange<ProjectFileDocumentChange>(documentManager.ChangeProvider) != null)
          myCompilation = new Lazy<CSharpCompilation>(Compile);
      });
      Files = new PsiFiles(this);
    }

    public PsiFiles Files { get; }
    public PsiCachesState CachesState { get; } = new PsiCachesState();

    private CSharpCompilation Compile()
    {
      var trees = mySolution.GetAllProjects().SelectMany(project => project.GetAllProjectFiles())
        .Where(file => file.Location.ExtensionWithDot == ".cs")
        .Select(file => CSharpSyntaxTree.ParseText(myDocumentManager.TryGetDocument(file)?.Buffer.ToString() ?? "", path: file.Location.FullPath));
      var platform = ((string) AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") ?? "").Split(System.IO.Path.PathSeparator)
        .Where(path => path.Length > 0).Select(path => MetadataReference.CreateFromFile(path));
      return CSharpCompilation.Create("Solution", trees, platform, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
    }

    public ICSharpFile GetPsiFile(FileSystemPath path)
    {
      var tree = myCompilation.Value.SyntaxTrees.FirstOrDefault(t => t.FilePath == path.FullPath);
      return tree == null ? null : (ICSharpFile) TreeNode.Wrap(this, tree.GetRoot());
    }

    /// <summary>The source types with that CLR name ("Ns.Outer+Inner").</summary>
    public IEnumerable<ITypeElement> GetTypeElements(string clrName) =>
      AllTypes(myCompilation.Value.Assembly.GlobalNamespace).Where(type => ClrName(type) == clrName).Select(type => (ITypeElement) Element(type));

    /// <summary>The types declared in the project's files.</summary>
    public IEnumerable<ITypeElement> GetTypeElements(IProject project)
    {
      var files = new HashSet<string>(project.GetAllProjectFiles().Select(file => file.Location.FullPath));
      return AllTypes(myCompilation.Value.Assembly.GlobalNamespace)
        .Where(type => type.DeclaringSyntaxReferences.Any(reference => files.Contains(reference.SyntaxTree.FilePath)))
        .Select(type => (ITypeElement) Element(type));
    }

    /// <summary>The short names of the attributes written on the element ("Fact" for [Fact], [Xunit.FactAttribute]).</summary>
    internal static IEnumerable<string> AttributeShortNames(IDeclaredElement element) =>
      element.GetDeclarations().OfType<TreeNode>().Select(node => node.Syntax).OfType<MemberDeclarationSyntax>()
        .SelectMany(member => member.AttributeLists.SelectMany(list => list.Attributes))
        .Select(attribute => attribute.Name.ToString().Split('.').Last())
        .Select(name => name.EndsWith("Attribute") ? name.Substring(0, name.Length - "Attribute".Length) : name);

    private static IEnumerable<INamedTypeSymbol> AllTypes(INamespaceOrTypeSymbol container) =>
      container.GetMembers().OfType<INamespaceOrTypeSymbol>().SelectMany(member =>
        member is INamedTypeSymbol type ? new[] { type }.Concat(AllTypes(type)) : AllTypes(member));

    internal SemanticModel Model(SyntaxTree tree) => myCompilation.Value.GetSemanticModel(tree);

    internal CSharpCompilation Compilation => myCompilation.Value;

    /// <summary>The project whose file declares the symbol.</summary>
    internal IProject ProjectOf(ISymbol symbol)
    {
      var path = symbol.DeclaringSyntaxReferences.FirstOrDefault()?.SyntaxTree.FilePath;
      return mySolution.GetAllProjects().FirstOrDefault(project => project.GetAllProjectFiles().Any(file => file.Location.FullPath == path));
    }

    internal static ISymbol SymbolOf(IDeclaredElement element) => (element as ISymbolElement)?.Symbol;

    internal IDeclaredElement LambdaOf(AnonymousFunctionExpressionSyntax lambda) => Element(Model(lambda.SyntaxTree).GetSymbolInfo(lambda).Symbol);

    internal JetBrains.DocumentModel.IDocument DocumentOf(string path)
    {
      var file = mySolution.GetAllProjects().SelectMany(project => project.GetAllProjectFiles()).FirstOrDefault(f => f.Location.FullPath == path);
      return file == null ? null : myDocumentManager.TryGetDocument(file);
    }

    internal sealed class SourceFile : IPsiSourceFile
    {
      public SourceFile(IProjectFile projectFile, JetBrains.DocumentModel.IDocument document)
      {
        ProjectFile = projectFile;
        Document = document;
      }

      public IProjectFile ProjectFile { get; }
      public JetBrains.DocumentModel.IDocument Document { get; }
      public JetBrains.Metadata.Reader.API.IModuleReferenceResolveContext GetResolveContext() => UniversalModuleReferenceContext.Instance;
    }

    /// <summary>A type known by its CLR name only.</summary>
    internal sealed class NamedType : IDeclaredType
    {
      private readonly string myClrName;
      public NamedType(string clrName) { myClrName = clrName; }
      public IClrTypeName GetClrName() => new ClrTypeName(myClrName);
    }

    private sealed class Module : IPsiModule
    {
      public Module(IProject project) { Project = project; }
      public IProject Project { get; }
    }

    internal static string ClrName(ITypeSymbol type)
    {
      switch (type)
      {
        case IArrayTypeSymbol array: return ClrName(array.ElementType) + "[]";
        case INamedTypeSymbol named when named.ContainingType != null: return ClrName(named.ContainingType) + "+" + named.MetadataName;
        default:
          return type.ContainingNamespace == null || type.ContainingNamespace.IsGlobalNamespace
            ? type.MetadataName : type.ContainingNamespace.ToDisplayString() + "." + type.MetadataName;
      }
    }

    internal IDeclaredElement Element(ISymbol symbol)
    {
      switch (symbol)
      {
        case INamedTypeSymbol type when type.TypeKind == TypeKind.Interface: return new InterfaceElement(this, type);
        case INamedTypeSymbol type: return new TypeElement(this, type);
        case IMethodSymbol method when method.MethodKind == MethodKind.AnonymousFunction: return new AnonymousMethod(this, method);
        case IMethodSymbol method when method.MethodKind == MethodKind.LocalFunction: return new LocalFunction(this, method);
        case IMethodSymbol method when method.MethodKind == MethodKind.Constructor || method.MethodKind == MethodKind.StaticConstructor: return new Constructor(this, method);
        case IMethodSymbol method: return new Method(this, method);
        case IPropertySymbol property: return new Property(this, property);
        case IFieldSymbol field: return new Field(this, field);
        default: return null;
      }
    }

    private sealed class DeclaredType : IDeclaredType
    {
      private readonly ITypeSymbol myType;
      private readonly bool myByRef;

      public DeclaredType(ITypeSymbol type, bool byRef)
      {
        myType = type;
        myByRef = byRef;
      }

      public IClrTypeName GetClrName() => new ClrTypeName(ClrName(myType) + (myByRef ? "&" : ""));
    }

    private sealed class Parameter : IParameter
    {
      public Parameter(IParameterSymbol parameter)
      {
        ShortName = parameter.Name;
        Type = new DeclaredType(parameter.Type, parameter.RefKind != RefKind.None);
      }

      public string ShortName { get; }
      public IDeclaredType Type { get; }
    }

    internal interface ISymbolElement
    {
      PsiServices Services { get; }
      ISymbol Symbol { get; }
    }

    private abstract class SymbolElement<TSymbol> : IAttributesOwner, ISymbolElement where TSymbol : ISymbol
    {
      protected SymbolElement(PsiServices services, TSymbol symbol)
      {
        Services = services;
        Symbol = symbol;
      }

      public PsiServices Services { get; }
      protected TSymbol Symbol { get; }
      ISymbol ISymbolElement.Symbol => Symbol;

      public virtual string ShortName => Symbol.MetadataName;
      public IList<IAttributeInstance> GetAttributeInstances(IClrTypeName clrName, AttributesSource attributesSource) => AttributeInstance.Of(Symbol, clrName);
      public bool IsStatic => Symbol.IsStatic;
      public bool IsAbstract => Symbol.IsAbstract;

      public IList<IDeclaration> GetDeclarations() =>
        Symbol.DeclaringSyntaxReferences.Select(reference => TreeNode.Wrap(Services, reference.GetSyntax())).OfType<IDeclaration>().ToList();

      public ITypeElement GetContainingType() => Symbol.ContainingType == null ? null : new TypeElement(Services, Symbol.ContainingType);

      public IList<IParameter> Parameters => ((Symbol as IMethodSymbol)?.Parameters ?? default).Select(p => (IParameter) new Parameter(p)).ToList();
      public IDeclaredType ReturnType => Symbol is IMethodSymbol method ? new DeclaredType(method.ReturnType, false) : null;
      public string[] TypeParameterNames => ((Symbol as IMethodSymbol)?.TypeParameters ?? default).Select(p => p.Name).ToArray();

      public override bool Equals(object obj) => obj is SymbolElement<TSymbol> other && SymbolEqualityComparer.Default.Equals(Symbol, other.Symbol);
      public override int GetHashCode() => SymbolEqualityComparer.Default.GetHashCode(Symbol);
      public override string ToString() => Symbol.ToDisplayString();
    }

    private class TypeElement : SymbolElement<INamedTypeSymbol>, ITypeElement
    {
      public TypeElement(PsiServices services, INamedTypeSymbol symbol) : base(services, symbol) { }

      public IEnumerable<IConstructor> Constructors => Symbol.Constructors.Select(c => (IConstructor) new Constructor(Services, c));
      public IPsiModule Module => new Module(Services.ProjectOf(Symbol));

      public IClrTypeName GetClrName() => new ClrTypeName(ClrName(Symbol));

      public IEnumerable<ITypeMember> GetMembers() => Symbol.GetMembers()
        .Where(member => !(member is IMethodSymbol method && method.AssociatedSymbol != null)).Select(Services.Element).OfType<ITypeMember>();
    }

    private sealed class InterfaceElement : TypeElement, IInterface
    {
      public InterfaceElement(PsiServices services, INamedTypeSymbol symbol) : base(services, symbol) { }
    }

    private sealed class Method : SymbolElement<IMethodSymbol>, IMethod
    {
      public Method(PsiServices services, IMethodSymbol symbol) : base(services, symbol) { }
    }

    private sealed class Constructor : SymbolElement<IMethodSymbol>, IConstructor
    {
      public Constructor(PsiServices services, IMethodSymbol symbol) : base(services, symbol) { }
    }

    private sealed class LocalFunction : SymbolElement<IMethodSymbol>, ILocalFunction
    {
      public LocalFunction(PsiServices services, IMethodSymbol symbol) : base(services, symbol) { }
    }

    private sealed class Property : SymbolElement<IPropertySymbol>, IProperty
    {
      public Property(PsiServices services, IPropertySymbol symbol) : base(services, symbol) { }

      public IMethod Getter => Symbol.GetMethod == null ? null : new Method(Services, Symbol.GetMethod);
      public IMethod Setter => Symbol.SetMethod == null ? null : new Method(Services, Symbol.SetMethod);
    }

    private sealed class Field : SymbolElement<IFieldSymbol>, IField
    {
      public Field(PsiServices services, IFieldSymbol symbol) : base(services, symbol) { }
    }

    private sealed class AnonymousMethod : SymbolElement<IMethodSymbol>, IAnonymousMethod
    {
      public AnonymousMethod(PsiServices services, IMethodSymbol symbol) : base(services, symbol) { }

      public override string ShortName => "lambda";

      /// <summary>The member the lambda is written in (its field, for a field's initializer).</summary>
      public ITypeMember GetContainingTypeMember()
      {
        var syntax = Symbol.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax();
        var member = syntax?.Ancestors().FirstOrDefault(node => node is MemberDeclarationSyntax && !(node is BaseTypeDeclarationSyntax));
        var declarator = member is BaseFieldDeclarationSyntax field ? field.Declaration.Variables.First(v => v.Span.Contains(syntax.Span)) : member;
        return declarator == null ? null : Services.Element(Services.Model(syntax.SyntaxTree).GetDeclaredSymbol(declarator)) as ITypeMember;
      }

      ITypeElement IAnonymousMethod.GetContainingType() => GetContainingTypeMember()?.GetContainingType();
    }
  }
}

namespace JetBrains.ReSharper.Psi.Tree
{
  public interface ITreeNode
  {
    ITreeNode Parent { get; }
  }

  public interface IDeclaration : ITreeNode
  {
    IDeclaredElement DeclaredElement { get; }
    FileSystemPath GetSourceFilePath();
    /// <summary>Where the declared name starts in the file.</summary>
    int GetNameOffset();
  }

  public interface IFunctionDeclaration : IDeclaration { }

  public static class TreeNodeEx
  {
    /// <summary>Visits the node's descendants, each before and after its interior.</summary>
    public static void ProcessDescendants(this ITreeNode node, IRecursiveElementProcessor processor)
    {
      foreach (var child in ((TreeNode) node).Syntax.ChildNodes().Select(syntax => TreeNode.Wrap(((TreeNode) node).Services, syntax)))
      {
        if (processor.ProcessingIsFinished) return;
        processor.ProcessBeforeInterior(child);
        if (processor.InteriorShouldBeProcessed(child)) child.ProcessDescendants(processor);
        processor.ProcessAfterInterior(child);
      }
    }

    /// <summary>The node's text in its document.</summary>
    public static JetBrains.DocumentModel.DocumentRange GetDocumentRange(this ITreeNode node)
    {
      var tree = (TreeNode) node;
      var document = tree.Services.DocumentOf(tree.Syntax.SyntaxTree.FilePath);
      return new JetBrains.DocumentModel.DocumentRange(document, new TextRange(tree.Syntax.SpanStart, tree.Syntax.Span.End));
    }

    public static TextRange Translate(this ICSharpFile file, JetBrains.DocumentModel.DocumentRange range) => range.TextRange;

    public static ITreeNode FindNodeAt(this ICSharpFile file, TextRange range) => file.FindNodeAt(Math.Min(range.StartOffset, ((TreeNode) file).Syntax.Span.End));

    public static T GetContainingNode<T>(this ITreeNode node, bool returnThis = false) where T : class, ITreeNode
    {
      for (var current = returnThis ? node : node?.Parent; current != null; current = current.Parent)
        if (current is T found) return found;
      return null;
    }
  }

  internal class TreeNode : ITreeNode
  {
    protected TreeNode(PsiServices services, SyntaxNode syntax)
    {
      Services = services;
      Syntax = syntax;
    }

    internal PsiServices Services { get; }
    public SyntaxNode Syntax { get; }

    public ITreeNode Parent => Syntax.Parent == null ? null : Wrap(Services, Syntax.Parent);

    public static ITreeNode Wrap(PsiServices services, SyntaxNode syntax)
    {
      switch (syntax)
      {
        case CompilationUnitSyntax _: return new CSharpFile(services, syntax);
        case BaseMethodDeclarationSyntax _: return new MethodDeclaration(services, syntax);
        case AccessorDeclarationSyntax _: return new FunctionDeclaration(services, syntax);
        case PropertyDeclarationSyntax _: return new PropertyDeclaration(services, syntax);
        case AnonymousFunctionExpressionSyntax _: return new LambdaExpression(services, syntax);
        case LocalFunctionStatementSyntax _: return new FunctionDeclaration(services, syntax);
        case VariableDeclaratorSyntax _ when syntax.Parent?.Parent is FieldDeclarationSyntax field:
          return field.Modifiers.Any(SyntaxKind.ConstKeyword) ? new ConstantDeclaration(services, syntax) : (ITreeNode) new FieldDeclaration(services, syntax);
        case EventFieldDeclarationSyntax _: return new MultipleEventDeclaration(services, syntax);
        case BaseTypeDeclarationSyntax _:
        case VariableDeclaratorSyntax _: return new Declaration(services, syntax);
        default: return new TreeNode(services, syntax);
      }
    }

    public override string ToString() => Syntax.Kind() + " " + Syntax.Span;
  }

  internal class Declaration : TreeNode, IDeclaration
  {
    public Declaration(PsiServices services, SyntaxNode syntax) : base(services, syntax) { }

    public IDeclaredElement DeclaredElement
    {
      get
      {
        var model = Services.Model(Syntax.SyntaxTree);
        return Services.Element(Syntax is AnonymousFunctionExpressionSyntax ? model.GetSymbolInfo(Syntax).Symbol : model.GetDeclaredSymbol(Syntax));
      }
    }

    public FileSystemPath GetSourceFilePath() => FileSystemPath.Parse(Syntax.SyntaxTree.FilePath);

    public int GetNameOffset()
    {
      var name = Syntax.ChildTokens().FirstOrDefault(token => token.IsKind(SyntaxKind.IdentifierToken) || token.IsKind(SyntaxKind.GetKeyword) || token.IsKind(SyntaxKind.SetKeyword));
      return name == default ? Syntax.SpanStart : name.SpanStart;
    }
  }

  internal class FunctionDeclaration : Declaration, IFunctionDeclaration
  {
    public FunctionDeclaration(PsiServices services, SyntaxNode syntax) : base(services, syntax) { }
  }

  /// <summary>A method's, constructor's or operator's declaration.</summary>
  internal sealed class MethodDeclaration : FunctionDeclaration, IClassMemberDeclaration
  {
    public MethodDeclaration(PsiServices services, SyntaxNode syntax) : base(services, syntax) { }
  }

  internal sealed class FieldDeclaration : Declaration, IFieldDeclaration
  {
    public FieldDeclaration(PsiServices services, SyntaxNode syntax) : base(services, syntax) { }
  }

  internal sealed class ConstantDeclaration : Declaration, IConstantDeclaration
  {
    public ConstantDeclaration(PsiServices services, SyntaxNode syntax) : base(services, syntax) { }
  }

  /// <summary>"event Action A, B;": the declarations of its events.</summary>
  internal sealed class MultipleEventDeclaration : TreeNode, IMultipleEventDeclaration
  {
    public MultipleEventDeclaration(PsiServices services, SyntaxNode syntax) : base(services, syntax) { }

    public IList<IDeclaration> Declarators =>
      ((EventFieldDeclarationSyntax) Syntax).Declaration.Variables.Select(v => (IDeclaration) new Declaration(Services, v)).ToList();
  }

  internal sealed class PropertyDeclaration : Declaration, IPropertyDeclaration, IClassMemberDeclaration
  {
    public PropertyDeclaration(PsiServices services, SyntaxNode syntax) : base(services, syntax) { }
  }

  internal sealed class LambdaExpression : Declaration, ILambdaExpression
  {
    public LambdaExpression(PsiServices services, SyntaxNode syntax) : base(services, syntax) { }
  }

  internal sealed class CSharpFile : TreeNode, ICSharpFile
  {
    public CSharpFile(PsiServices services, SyntaxNode syntax) : base(services, syntax) { }

    public ITreeNode FindNodeAt(int offset) => Wrap(Services, Syntax.FindToken(offset).Parent ?? Syntax);
  }
}

namespace JetBrains.ReSharper.Psi.CSharp.Tree
{
  public interface ILambdaExpression : IDeclaration { }

  public interface IFieldDeclaration : IDeclaration { }

  public interface IConstantDeclaration : IDeclaration { }

  /// <summary>A declaration of several elements ("int a, b;").</summary>
  public interface IMultipleDeclaration : ITreeNode
  {
    IList<IDeclaration> Declarators { get; }
  }

  public interface IMultipleEventDeclaration : IMultipleDeclaration { }

  public interface IPropertyDeclaration : IDeclaration { }

  public interface ICSharpFile : ITreeNode
  {
    /// <summary>The innermost node at the offset.</summary>
    ITreeNode FindNodeAt(int offset);
  }
}

namespace JetBrains.ReSharper.Psi.CSharp
{
  [ZoneDefinition] public interface ILanguageCSharpZone : IZone { }
}

namespace JetBrains.ReSharper.Psi.DataContext
{
  using JetBrains.Application.DataContext;

  public static class PsiDataConstants
  {
    /// <summary>The nodes at the editor's caret or selection.</summary>
    public static readonly DataConstant<ITreeNode[]> SELECTED_TREE_NODES = new DataConstant<ITreeNode[]>("SELECTED_TREE_NODES");
  }
}

namespace JetBrains.ReSharper.Psi.CSharp.DeclaredElements
{
  /// <summary>A local function, in the member it is written in.</summary>
  public interface ILocalFunction : IParametersOwner { }
}

namespace JetBrains.ReSharper.Psi.Files
{
  using System.Threading.Tasks;
  using JetBrains.Application.Threading;
  using JetBrains.DocumentModel;

  /// <summary>The PSI files of documents; the documents are always committed here (the code is read from them).</summary>
  public sealed class PsiFiles
  {
    private readonly PsiServices myServices;

    internal PsiFiles(PsiServices services) { myServices = services; }

    public void AssertAllDocumentAreCommitted(string reason = null) { }

    /// <summary>Where work that reads the committed code runs: the thread pool.</summary>
    public TaskScheduler OnCommitBackgroundReadLockScheduler => TaskScheduler.Default;

    public ICSharpFile GetPsiFile<TLanguage>(DocumentRange range) => myServices.GetPsiFile(FileSystemPath.Parse(range.Document.Moniker));

    /// <summary>The C# file of the source file (its only language here).</summary>
    public IEnumerable<ICSharpFile> GetPsiFiles<TLanguage>(IPsiSourceFile sourceFile, PsiLanguageCategories categories) =>
      new[] { myServices.GetPsiFile(sourceFile.ProjectFile.Location) }.Where(file => file != null);
  }

  public static class PsiSourceFilePsiEx
  {
    public static ICSharpFile GetPsiFile<TLanguage>(this IPsiSourceFile sourceFile, DocumentRange range) =>
      sourceFile.ProjectFile.GetProject() is Solution.Project project ? project.Solution.GetPsiServices().Files.GetPsiFile<TLanguage>(range) : null;
  }

  /// <summary>A client of the PSI that reads it after documents changed: told before the commit, its action run after it.</summary>
  public interface IAsyncCommitClient
  {
    Action BeforeCommit();
    /// <summary>Told when its work was interrupted (by typing), to ask again.</summary>
    void OnInterrupt();
  }

  /// <summary>Commits the documents for the clients that ask: once the main thread is free, each client's BeforeCommit,
  /// then (the documents being committed) the action it gave.</summary>
  [SolutionComponent]
  public class AsyncCommitService
  {
    private readonly Lifetime myLifetime;
    private readonly IShellLocks myLocks;
    private readonly HashSet<IAsyncCommitClient> myRequests = new HashSet<IAsyncCommitClient>();

    public AsyncCommitService(Lifetime lifetime, IShellLocks locks)
    {
      myLifetime = lifetime;
      myLocks = locks;
    }

    public void RequestCommit(IAsyncCommitClient client)
    {
      lock (myRequests)
        if (!myRequests.Add(client)) return;
      // BeforeCommit and its action run in the same dispatcher callback, with no commit between
      // them, and OnInterrupt is never called; a duplicate request while one is pending is
      // dropped, and DropRequest makes the queued callback do nothing.
      myLocks.Dispatcher.BeginInvoke(myLifetime, "AsyncCommitService.Commit", () =>
      {
        lock (myRequests)
          if (!myRequests.Remove(client)) return;
        client.BeforeCommit()?.Invoke();
      });
    }

    public void DropRequest(IAsyncCommitClient client)
    {
      lock (myRequests) myRequests.Remove(client);
    }
  }
}

namespace JetBrains.Common.Util.Navigation
{
  using JetBrains.ReSharper.Psi;

  /// <summary>What the coverage tool's source code mapping reads of the code's elements: their assembly and framework,
  /// the interface a member implements explicitly, and the lambdas of members (their places among the others).</summary>
  public static class PsiCodeElementsEx
  {
    public static string GetAssemblyName(this ITypeElement type) =>
      type.Module.Project is IProject project ? project.GetOutputAssemblyName(project.TargetFrameworkIds.FirstOrDefault()) : null;

    public static JetBrains.Util.Dotnet.TargetFrameworkIds.TargetFrameworkId GetPlatformId(this ITypeElement type) =>
      type.Module.Project?.TargetFrameworkIds.FirstOrDefault();

    /// <summary>The interface of an explicit implementation ("void IFoo.Bar()"), else null.</summary>
    public static IDeclaredType GetExplicitlyImplementedInterface(this ITypeMember member)
    {
      var symbol = PsiServices.SymbolOf(member);
      var implemented = (symbol as IMethodSymbol)?.ExplicitInterfaceImplementations.FirstOrDefault()?.ContainingType ??
                        (symbol as IPropertySymbol)?.ExplicitInterfaceImplementations.FirstOrDefault()?.ContainingType;
      return implemented == null ? null : new PsiServices.NamedType(PsiServices.ClrName(implemented));
    }

    /// <summary>Whether the constructor calls another of its type (": this(...)").</summary>
    public static bool HasThisInitializer(this IConstructor constructor) =>
      PsiServices.SymbolOf(constructor).DeclaringSyntaxReferences.Select(r => r.GetSyntax()).OfType<ConstructorDeclarationSyntax>()
        .Any(c => c.Initializer != null && c.Initializer.IsKind(SyntaxKind.ThisConstructorInitializer));

    /// <summary>How many lambdas the function's code holds before the lambda (its index among them).</summary>
    public static int GetCountOfPrecedingAnonymousMethods(this IParametersOwner function, IAnonymousMethod lambda) =>
      Lambdas(PsiServices.SymbolOf(function)).TakeWhile(l => l.SpanStart < Start(lambda)).Count();

    /// <summary>How many lambdas of that signature the initializers of the type's (static or instance) fields hold.</summary>
    public static int GetCountOfAnonymousMethodsInFields(this ITypeElement type, string signature, JetBrains.Common.SignatureDefinitions.SignaturePresenter presenter, bool isStatic) =>
      FieldLambdas(type, isStatic).Count(l => ((PsiServices.ISymbolElement) type).Services.LambdaOf(l) is IParametersOwner owner &&
        presenter.GetPresentation(PsiSignaturesFactory.CreateMethodSignature(owner), null) == signature);

    /// <summary>How many lambdas the initializers of the type's (static or instance) fields hold before the lambda.</summary>
    public static int GetCountOfPrecedingAnonymousMethodsInFields(this ITypeElement type, IAnonymousMethod lambda, bool isStatic) =>
      FieldLambdas(type, isStatic).TakeWhile(l => l.SpanStart < Start(lambda)).Count();

    private static int Start(IDeclaredElement element) => PsiServices.SymbolOf(element).DeclaringSyntaxReferences.First().Span.Start;

    private static IEnumerable<AnonymousFunctionExpressionSyntax> Lambdas(ISymbol symbol) =>
      symbol.DeclaringSyntaxReferences.SelectMany(r => r.GetSyntax().DescendantNodes().OfType<AnonymousFunctionExpressionSyntax>()).OrderBy(l => l.SpanStart);

    private static IEnumerable<AnonymousFunctionExpressionSyntax> FieldLambdas(ITypeElement type, bool isStatic) =>
      ((INamedTypeSymbol) PsiServices.SymbolOf(type)).GetMembers().OfType<IFieldSymbol>().Where(f => f.IsStatic == isStatic).SelectMany(Lambdas).OrderBy(l => l.SpanStart);
  }
}
