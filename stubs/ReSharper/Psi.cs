// Stand-in for ReSharper's PSI (JetBrains.ReSharper.Psi[.Tree|.CSharp.Tree]): the solution's C# code as a tree of nodes
// with the elements they declare (types, methods, constructors, properties and their accessors, fields, lambdas) and
// the attributes written on them, read by Roslyn (Microsoft.CodeAnalysis.CSharp) from the documents of the projects' .cs
// files (read again once a document changes), found again by their CLR names or by pointers; an attribute added to a
// member's declaration is written into its document.
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.changes;
using JetBrains.DocumentManagers;
using JetBrains.DocumentManagers.impl;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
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
  }

  public sealed class ClrTypeName : IClrTypeName
  {
    public ClrTypeName(string fullName) { FullName = fullName; }
    public string FullName { get; }
    public string ShortName => FullName.Substring(FullName.LastIndexOfAny(new[] { '.', '+' }) + 1);
    public override string ToString() => FullName;
  }

  public enum AttributesSource { Self, All }

  public interface IAttributesOwner : IDeclaredElement
  {
    /// <summary>The attributes of the type written on the element.</summary>
    IList<IAttributeInstance> GetAttributeInstances(IClrTypeName clrName, AttributesSource attributesSource);
  }

  public interface IAttributeInstance
  {
    AttributeValue PositionParameter(int paramIndex);
    AttributeValue NamedParameter(string name);
  }

  /// <summary>An argument of an attribute: a constant, or not (a type, an array, or missing).</summary>
  public sealed class AttributeValue
  {
    public AttributeValue(ConstantValue constantValue) { ConstantValue = constantValue; }

    public bool IsConstant => ConstantValue != null;
    public ConstantValue ConstantValue { get; }
  }

  public sealed class ConstantValue
  {
    public ConstantValue(object value) { Value = value; }

    public object Value { get; }
    public bool IsString() => Value is string;
  }

  /// <summary>The code resolved against every module (here the one compilation of all the solution's code).</summary>
  public sealed class UniversalModuleReferenceContext : JetBrains.Metadata.Reader.API.IModuleReferenceResolveContext
  {
    public static readonly UniversalModuleReferenceContext Instance = new UniversalModuleReferenceContext();
  }

  /// <summary>A shell component of the PSI.</summary>
  public sealed class PsiSharedComponentAttribute : JetBrains.Application.ShellComponentAttribute { }

  public interface IDeclaredElement
  {
    string ShortName { get; }
    IList<IDeclaration> GetDeclarations();
  }

  public interface ITypeElement : IDeclaredElement
  {
    IClrTypeName GetClrName();
    IEnumerable<ITypeMember> GetMembers();
  }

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
  }

  /// <summary>A method, constructor (".ctor", ".cctor") or accessor ("get_Name").</summary>
  public interface IFunction : ITypeMember, IParametersOwner { }

  public interface IMethod : IFunction { }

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
  public class PsiServices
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

    /// <summary>The type with that CLR name, in the code or in the assemblies it references.</summary>
    public ITypeElement GetTypeElementByClrName(IClrTypeName clrName) =>
      myCompilation.Value.GetTypeByMetadataName(clrName.FullName) is INamedTypeSymbol type ? new TypeElement(this, type) : null;

    /// <summary>The names of the members that an attribute of the short name ("SuppressMessage[Attribute]") is written on.</summary>
    public IEnumerable<string> GetMembersByAttributeName(string shortName) =>
      myCompilation.Value.SyntaxTrees.SelectMany(tree => tree.GetRoot().DescendantNodes().OfType<AttributeSyntax>())
        .Where(attribute => AttributeShortName(attribute) == AttributeShortName(shortName))
        .Select(attribute => attribute.Parent?.Parent is MemberDeclarationSyntax member ? Model(member.SyntaxTree).GetDeclaredSymbol(member)?.MetadataName : null)
        .Where(name => name != null).Distinct();

    private static string AttributeShortName(AttributeSyntax attribute) => AttributeShortName(attribute.Name.ToString().Split('.').Last());

    private static string AttributeShortName(string name) => name.EndsWith("Attribute") ? name.Substring(0, name.Length - "Attribute".Length) : name;

    /// <summary>The element that the declaration id (Roslyn's documentation id) names in the code as it is now.</summary>
    internal IDeclaredElement FindElement(string declarationId) =>
      Element(DocumentationCommentId.GetFirstSymbolForDeclarationId(declarationId, myCompilation.Value));

    /// <summary>Writes the text into the file's document at the offset.</summary>
    internal void InsertText(string path, int offset, string text)
    {
      var file = mySolution.GetAllProjects().SelectMany(project => project.GetAllProjectFiles()).First(f => f.Location.FullPath == path);
      myDocumentManager.TryGetDocument(file).ReplaceText(new TextRange(offset, offset), text);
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
        case INamedTypeSymbol type: return new TypeElement(this, type);
        case IMethodSymbol method when method.MethodKind == MethodKind.AnonymousFunction: return new AnonymousMethod(this, method);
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
      string DeclarationId { get; }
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
      public string DeclarationId => Symbol.GetDocumentationCommentId();

      public IList<IAttributeInstance> GetAttributeInstances(IClrTypeName clrName, AttributesSource attributesSource) =>
        Symbol.GetAttributes().Where(attribute => attribute.AttributeClass != null && ClrName(attribute.AttributeClass) == clrName.FullName)
          .Select(attribute => (IAttributeInstance) new AttributeInstance(attribute)).ToList();

      public virtual string ShortName => Symbol.MetadataName;
      public bool IsStatic => Symbol.IsStatic;
      public bool IsAbstract => Symbol.IsAbstract;

      public IList<IDeclaration> GetDeclarations() =>
        Symbol.DeclaringSyntaxReferences.Select(reference => TreeNode.Wrap(Services, reference.GetSyntax())).OfType<IDeclaration>().ToList();

      public ITypeElement GetContainingType() => Symbol.ContainingType == null ? null : new TypeElement(Services, Symbol.ContainingType);

      public IList<IParameter> Parameters => ((Symbol as IMethodSymbol)?.Parameters ?? default).Select(p => (IParameter) new Parameter(p)).ToList();

      public override bool Equals(object obj) => obj is SymbolElement<TSymbol> other && SymbolEqualityComparer.Default.Equals(Symbol, other.Symbol);
      public override int GetHashCode() => SymbolEqualityComparer.Default.GetHashCode(Symbol);
      public override string ToString() => Symbol.ToDisplayString();
    }

    private sealed class AttributeInstance : IAttributeInstance
    {
      private readonly AttributeData myAttribute;

      public AttributeInstance(AttributeData attribute) { myAttribute = attribute; }

      public AttributeValue PositionParameter(int paramIndex) =>
        Value(paramIndex < myAttribute.ConstructorArguments.Length ? myAttribute.ConstructorArguments[paramIndex] : default);

      public AttributeValue NamedParameter(string name) => Value(myAttribute.NamedArguments.FirstOrDefault(argument => argument.Key == name).Value);

      private static AttributeValue Value(TypedConstant argument) =>
        new AttributeValue(argument.Kind == TypedConstantKind.Primitive || argument.Kind == TypedConstantKind.Enum ? new ConstantValue(argument.Value) : null);
    }

    private sealed class TypeElement : SymbolElement<INamedTypeSymbol>, ITypeElement
    {
      public TypeElement(PsiServices services, INamedTypeSymbol symbol) : base(services, symbol) { }

      public IClrTypeName GetClrName() => new ClrTypeName(ClrName(Symbol));

      public IEnumerable<ITypeMember> GetMembers() => Symbol.GetMembers()
        .Where(member => !(member is IMethodSymbol method && method.AssociatedSymbol != null)).Select(Services.Element).OfType<ITypeMember>();
    }

    private sealed class Method : SymbolElement<IMethodSymbol>, IMethod
    {
      public Method(PsiServices services, IMethodSymbol symbol) : base(services, symbol) { }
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
    public static TextRange Translate(this ICSharpFile file, JetBrains.DocumentModel.DocumentRange range) => range.TextRange;

    /// <summary>The innermost node of the type at the offset.</summary>
    public static T GetContainingNodeAt<T>(this ICSharpFile file, int offset) where T : class, ITreeNode => file.FindNodeAt(offset).GetContainingNode<T>(true);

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
  /// <summary>A member's declaration in a type.</summary>
  public interface IClassMemberDeclaration : IDeclaration { }

  /// <summary>An attribute as written in code ("[Ns.Attr(1)]").</summary>
  public interface IAttribute
  {
    string GetText();
  }

  public interface ILambdaExpression : IDeclaration { }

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

  public sealed class CSharpLanguage { }

  /// <summary>Makes C# code elements for the code around the context node.</summary>
  public sealed class CSharpElementFactory
  {
    private CSharpElementFactory() { }

    public static CSharpElementFactory GetInstance(ITreeNode context) => new CSharpElementFactory();

    public IAttribute CreateAttribute(string text) => new Attribute(text);

    private sealed class Attribute : IAttribute
    {
      private readonly string myText;
      public Attribute(string text) { myText = text; }
      public string GetText() => myText;
    }
  }
}

namespace JetBrains.ReSharper.Psi.Files
{
  using System.Threading.Tasks;
  using JetBrains.DocumentModel;

  /// <summary>The PSI files of documents; the documents are always committed here (the code is read from them).</summary>
  public sealed class PsiFiles
  {
    private readonly PsiServices myServices;

    internal PsiFiles(PsiServices services) { myServices = services; }

    /// <summary>Where work that reads the committed code runs: the thread pool.</summary>
    public TaskScheduler OnCommitBackgroundReadLockScheduler => TaskScheduler.Default;

    public void AssertAllDocumentAreCommitted(string reason = null) { }

    public ICSharpFile GetPsiFile<TLanguage>(DocumentRange range) => myServices.GetPsiFile(range.Document.TryGetFilePath());
  }
}

namespace JetBrains.ReSharper.Psi.Impl.Reflection2.ExternalAnnotations
{
  /// <summary>Names attributes whose presence on members the PSI's caches keep track of.</summary>
  public interface IExternalAnnotationsAttributeWatcher
  {
    IEnumerable<IClrTypeName> AttributeClrNamesToWatch { get; }
  }
}

namespace JetBrains.ReSharper.Psi.Caches
{
  public static class PsiCachesEx
  {
    /// <summary>The names of the solution's members that an attribute of the short name is written on.</summary>
    public static IEnumerable<string> GetMembersByAttributeName(this ISolution solution, string shortName) =>
      solution.GetPsiServices().GetMembersByAttributeName(shortName);
  }
}

namespace JetBrains.ReSharper.Psi.Pointers
{
  public interface IDeclaredElementPointer<out T> where T : IDeclaredElement
  {
    /// <summary>The element in the code as it is now, or null when it is gone.</summary>
    T FindDeclaredElement();
  }

  public static class DeclaredElementPointerEx
  {
    public static IDeclaredElementPointer<T> CreateElementPointer<T>(this T element) where T : class, IDeclaredElement =>
      new Pointer<T>((PsiServices.ISymbolElement) element);

    private sealed class Pointer<T> : IDeclaredElementPointer<T> where T : class, IDeclaredElement
    {
      private readonly PsiServices myServices;
      private readonly string myDeclarationId;

      public Pointer(PsiServices.ISymbolElement element)
      {
        myServices = element.Services;
        myDeclarationId = element.DeclarationId;
      }

      public T FindDeclaredElement() => myServices.FindElement(myDeclarationId) as T;
    }
  }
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
