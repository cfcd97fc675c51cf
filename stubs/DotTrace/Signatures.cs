// Stand-in for dotTrace's parser of the method signatures that ETW reports ("instance void  (class System.String,int32)")
// and for the signature presenter: a signature is read into symbols, made into its parameter types, and presented as
// their list.
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Common.SignatureDefinitions;
using JetBrains.DotTrace.Dal.Timeline.NewMetadata.Parser.Symbols;

namespace JetBrains.DotTrace.Dal.Timeline.NewMetadata.Parser.Symbols
{
  public class Symbol
  {
    public Symbol(IList<Symbol> children) { Children = children; }

    /// <summary>null for a single character</summary>
    public IList<Symbol> Children { get; }

    public override string ToString() => string.Concat(Children);
  }

  public class Alpha : Symbol
  {
    private readonly char myChar;
    public Alpha(char c) : base(null) { myChar = c; }
    public override string ToString() => myChar.ToString();
  }

  public class Digit : Alpha
  {
    public Digit(char c) : base(c) { }
  }

  public class Identifier : Symbol
  {
    private Identifier(IList<Symbol> children) : base(children) { }
    public static Identifier Produce(Symbol[] characters) => new Identifier(characters);
  }

  /// <summary>Identifiers and, between them, the other characters one by one.</summary>
  public class EtwSignature : Symbol
  {
    public EtwSignature(IList<Symbol> children) : base(children) { }
  }
}

namespace JetBrains.DotTrace.Dal.Timeline.NewMetadata.Parser
{
  public static class EtwSignatureParser
  {
    public static EtwSignature ParseSignature(string signature)
    {
      var symbols = new List<Symbol>();
      for (var i = 0; i < signature.Length;)
      {
        var start = i;
        while (i < signature.Length && (char.IsLetterOrDigit(signature[i]) || "._`#!$@".IndexOf(signature[i]) >= 0)) i++;
        if (i == start) symbols.Add(new Alpha(signature[i++]));
        else symbols.Add(Identifier.Produce(signature.Substring(start, i - start).Select(c => char.IsDigit(c) ? new Digit(c) : new Alpha(c)).ToArray<Symbol>()));
      }
      return new EtwSignature(symbols);
    }
  }
}

namespace JetBrains.DotTrace.Dal.Timeline.NewMetadata.Parser.Visitors
{
  public class SignatureDefinitionVisitor
  {
    /// <exception cref="FormatException">the signature has no parameter list</exception>
    public FunctionSignatureDefinition Process(EtwSignature signature)
    {
      var text = signature.ToString();
      var open = text.IndexOf('(');
      if (open < 0 || !text.EndsWith(")")) throw new FormatException("No parameter list in " + text);
      var parameters = new List<string>();
      var depth = 0;
      var start = open + 1;
      for (var i = start; i < text.Length - 1; i++)
        if (text[i] == '<' || text[i] == '[') depth++;
        else if (text[i] == '>' || text[i] == ']') depth--;
        else if (text[i] == ',' && depth == 0)
        {
          parameters.Add(text.Substring(start, i - start).Trim());
          start = i + 1;
        }
      if (text.Length - 1 > start) parameters.Add(text.Substring(start, text.Length - 1 - start).Trim());
      return new FunctionSignatureDefinition(parameters.ToArray());
    }
  }
}

namespace JetBrains.Common.SignatureDefinitions
{
  public class FunctionSignatureDefinition
  {
    public FunctionSignatureDefinition(string[] parameterTypes) { ParameterTypes = parameterTypes; }

    public string[] ParameterTypes { get; }
  }

  public class SignaturePresenterConfiguration
  {
    public static readonly SignaturePresenterConfiguration DefaultConfiguration = new SignaturePresenterConfiguration(false);
    public static readonly SignaturePresenterConfiguration FullConfiguration = new SignaturePresenterConfiguration(true);

    private SignaturePresenterConfiguration(bool fullTypeNames) { FullTypeNames = fullTypeNames; }

    public bool FullTypeNames { get; }
  }

  public class SignaturePresenter
  {
    private readonly SignaturePresenterConfiguration myConfiguration;

    public SignaturePresenter(SignaturePresenterConfiguration configuration) { myConfiguration = configuration; }

    /// <summary>Presents types by their full names.</summary>
    public static SignaturePresenter Full { get; } = new SignaturePresenter(SignaturePresenterConfiguration.FullConfiguration);

    /// <summary>The parameter types in parentheses ("(System.Int32, System.String)"), after the type parameters' count.</summary>
    public string GetPresentation(MethodSignature signature, object context)
    {
      if (signature == null) return null;
      var typeParameters = signature.TypeParameters.Get();
      return (typeParameters.Length == 0 ? "" : "`" + typeParameters.Length) +
             "(" + string.Join(", ", signature.Function.Get().Parameters.Get().Select(p => GetPresentation(p.Type, context))) + ")";
    }

    public string GetPresentation(TypeSignature signature, object context) =>
      myConfiguration.FullTypeNames ? signature.FullName : signature.FullName.Substring(signature.FullName.LastIndexOfAny(new[] { '.', '+' }) + 1);

    /// <summary>The parameter types, without "class"/"valuetype", and by default without their namespaces.</summary>
    public string GetPresentation(FunctionSignatureDefinition signature, object context) =>
      string.Join(", ", signature.ParameterTypes.Select(type =>
      {
        type = type.StartsWith("class ") ? type.Substring(6) : type.StartsWith("valuetype ") ? type.Substring(10) : type;
        return myConfiguration.FullTypeNames ? type : string.Join("<", type.Split('<').Select(part => part.Substring(part.LastIndexOf('.') + 1)));
      }));
  }
}

namespace JetBrains.Common.SignatureDefinitions
{
  /// <summary>A part of a signature, made when first asked for.</summary>
  public interface IGetter<out T>
  {
    T Get();
  }

  /// <summary>A type, by its CLR full name.</summary>
  public sealed class TypeSignature
  {
    public TypeSignature(string fullName) { FullName = fullName; }
    public string FullName { get; }
  }

  /// <summary>The type that declares a method.</summary>
  public sealed class TypeInfoSignature
  {
    public TypeInfoSignature(string fullName) { FullName = fullName; }
    public string FullName { get; }
  }

  public sealed class ParameterSignature
  {
    public ParameterSignature(string name, TypeSignature type)
    {
      Name = name;
      Type = type;
    }

    public string Name { get; }
    public TypeSignature Type { get; }
  }

  /// <summary>A function's return type and parameters.</summary>
  public sealed class FunctionSignature
  {
    public FunctionSignature(IGetter<TypeSignature> returnType, IGetter<ParameterSignature[]> parameters)
    {
      ReturnType = returnType;
      Parameters = parameters;
    }

    public IGetter<TypeSignature> ReturnType { get; }
    public IGetter<ParameterSignature[]> Parameters { get; }
  }

  /// <summary>A method: its function signature, its type parameters and the type declaring it.</summary>
  public sealed class MethodSignature
  {
    public MethodSignature(IGetter<FunctionSignature> function, IGetter<string[]> typeParameters, IGetter<TypeInfoSignature> declaringType)
    {
      Function = function;
      TypeParameters = typeParameters;
      DeclaringType = declaringType;
    }

    public IGetter<FunctionSignature> Function { get; }
    public IGetter<string[]> TypeParameters { get; }
    public IGetter<TypeInfoSignature> DeclaringType { get; }
  }
}
