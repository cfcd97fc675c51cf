// Stand-in for what ReSharper's PSI tells of the code's attributes and keeps of its elements (JetBrains.ReSharper.Psi,
// .Caches, .Pointers, .CSharp): the attributes written on an element with their arguments, the members an attribute is
// written on, pointers that find an element again in the code as it is after edits, and the C# factory of the attributes
// that quick fixes add.
using System.Collections.Generic;
using System.Linq;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.Tree;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace JetBrains.ReSharper.Psi
{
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

  /// <summary>A shell component of the PSI.</summary>
  public sealed class PsiSharedComponentAttribute : JetBrains.Application.ShellComponentAttribute { }

  internal sealed class AttributeInstance : IAttributeInstance
  {
    private readonly AttributeData myAttribute;

    private AttributeInstance(AttributeData attribute) { myAttribute = attribute; }

    public static IList<IAttributeInstance> Of(ISymbol symbol, IClrTypeName clrName) =>
      symbol.GetAttributes().Where(attribute => attribute.AttributeClass != null && PsiServices.ClrName(attribute.AttributeClass) == clrName.FullName)
        .Select(attribute => (IAttributeInstance) new AttributeInstance(attribute)).ToList();

    public AttributeValue PositionParameter(int paramIndex) =>
      Value(paramIndex < myAttribute.ConstructorArguments.Length ? myAttribute.ConstructorArguments[paramIndex] : default);

    public AttributeValue NamedParameter(string name) => Value(myAttribute.NamedArguments.FirstOrDefault(argument => argument.Key == name).Value);

    private static AttributeValue Value(TypedConstant argument) =>
      new AttributeValue(argument.Kind == TypedConstantKind.Primitive || argument.Kind == TypedConstantKind.Enum ? new ConstantValue(argument.Value) : null);
  }

  public static class PsiCodeEx
  {
    /// <summary>The type with that CLR name, in the code or in the assemblies it references.</summary>
    public static ITypeElement GetTypeElementByClrName(this PsiServices services, IClrTypeName clrName) =>
      services.Compilation.GetTypeByMetadataName(clrName.FullName) is INamedTypeSymbol type ? (ITypeElement) services.Element(type) : null;

    /// <summary>Writes the text into the file's document at the offset.</summary>
    internal static void InsertText(this PsiServices services, string path, int offset, string text) =>
      services.DocumentOf(path).ReplaceText(new JetBrains.Util.TextRange(offset, offset), text);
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
    /// <summary>The names of the solution's members that an attribute of the short name ("SuppressMessage[Attribute]")
    /// is written on.</summary>
    public static IEnumerable<string> GetMembersByAttributeName(this ISolution solution, string shortName)
    {
      var services = solution.GetPsiServices();
      string Short(string name) => name.Split('.').Last() is var last && last.EndsWith("Attribute") ? last.Substring(0, last.Length - "Attribute".Length) : last;
      return services.Compilation.SyntaxTrees.SelectMany(tree => tree.GetRoot().DescendantNodes().OfType<AttributeSyntax>())
        .Where(attribute => Short(attribute.Name.ToString()) == Short(shortName))
        .Select(attribute => attribute.Parent?.Parent is MemberDeclarationSyntax member ? services.Model(member.SyntaxTree).GetDeclaredSymbol(member)?.MetadataName : null)
        .Where(name => name != null).Distinct();
    }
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

    /// <summary>Finds the element by its declaration id (Roslyn's documentation id).</summary>
    private sealed class Pointer<T> : IDeclaredElementPointer<T> where T : class, IDeclaredElement
    {
      private readonly PsiServices myServices;
      private readonly string myDeclarationId;

      public Pointer(PsiServices.ISymbolElement element)
      {
        myServices = element.Services;
        myDeclarationId = element.Symbol.GetDocumentationCommentId();
      }

      public T FindDeclaredElement() => myServices.Element(DocumentationCommentId.GetFirstSymbolForDeclarationId(myDeclarationId, myServices.Compilation)) as T;
    }
  }
}

namespace JetBrains.ReSharper.Psi.Tree
{
  public static class TreeNodeAtEx
  {
    /// <summary>The innermost node of the type at the offset.</summary>
    public static T GetContainingNodeAt<T>(this ICSharpFile file, int offset) where T : class, ITreeNode => file.FindNodeAt(offset).GetContainingNode<T>(true);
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
}

namespace JetBrains.ReSharper.Psi.CSharp
{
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
