// Stand-in for dotTrace's common navigation helpers (JetBrains.Common.Util.Metadata[.Navigation[.ETW]],
// JetBrains.Common.Util.Navigation[.Psi]): a function of a snapshot is known by its id; its navigation info is what
// its frame tells (the type, the member, the lambda, the signature); code and snapshot are matched by those names: a
// type by its CLR full name, a method also by its name and the presentation of its parameter types.
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Common.SignatureDefinitions;
using JetBrains.Common.Util.Metadata.Navigation;
using JetBrains.Common.Util.Metadata.Navigation.ETW;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.Tree;

namespace JetBrains.Common.Util.Metadata
{
  /// <summary>A function of a snapshot: its number there; a native one has no code to navigate to.</summary>
  public readonly struct FunctionUIDm : IEquatable<FunctionUIDm>
  {
    public FunctionUIDm(int id, bool isNative)
    {
      Id = id;
      IsNative = isNative;
    }

    public int Id { get; }
    public bool IsNative { get; }

    public bool Equals(FunctionUIDm other) => Id == other.Id;
    public override bool Equals(object obj) => obj is FunctionUIDm other && Equals(other);
    public override int GetHashCode() => Id;
    public override string ToString() => "#" + Id;
  }
}

namespace JetBrains.Common.Util.Metadata.Navigation
{
  /// <summary>What a function's frame tells of its code (an ETW method name: "Ns.Type+Nested.Method(int32, class
  /// System.String)"; a lambda's method is named after its member, "Ns.Type+&lt;&gt;c.&lt;Member&gt;b__0_0(...)").</summary>
  public class CallTreeNavigationInfo
  {
    public CallTreeNavigationInfo(string assemblyName, string methodName, JetBrains.Util.Dotnet.TargetFrameworkIds.TargetFrameworkId targetFrameworkId = null)
    {
      AssemblyNameInfo = assemblyName;
      TargetFrameworkId = targetFrameworkId;
      SignaturePresenter = new SignaturePresenter(SignaturePresenterConfiguration.DefaultConfiguration);
      var open = methodName.IndexOf('(');
      var name = open < 0 ? methodName : methodName.Substring(0, open);
      Signature = open < 0 ? "" : SignaturePresenter.GetPresentation(
        new DotTrace.Dal.Timeline.NewMetadata.Parser.Visitors.SignatureDefinitionVisitor().Process(
          DotTrace.Dal.Timeline.NewMetadata.Parser.EtwSignatureParser.ParseSignature(methodName.Substring(open))), null);
      var dot = MemberDot(name);
      var typeName = dot < 0 ? "" : name.Substring(0, dot);
      var member = name.Substring(dot + 1);
      // a compiler-made type of lambdas and their closures belongs to the type around it
      var types = typeName.Split('+');
      var userTypes = types.TakeWhile(type => !type.StartsWith("<")).ToArray();
      NavigationTypeFQN = string.Join("+", userTypes);
      if (member.StartsWith("<") && member.IndexOf('>') > 0)
      {
        TypeMemberName = member.Substring(1, member.IndexOf('>') - 1);
        IsLambda = true;
        // a local function's own lambdas have that function around them
        if (member.Contains(">g__")) LambdaEnclosingMethod = TypeMemberName;
      }
      else TypeMemberName = member;
      IsLambda |= userTypes.Length < types.Length;
    }

    /// <summary>Where the type's name ends in a method's full name: the last dot out of angle brackets ("T..ctor", "T+&lt;&gt;c.&lt;.cctor&gt;b__0").</summary>
    internal static int MemberDot(string name)
    {
      var depth = 0;
      for (var i = name.Length - 1; i >= 0; i--)
        if (name[i] == '>') depth++;
        else if (name[i] == '<') depth--;
        else if (name[i] == '.' && depth == 0) return i > 0 && name[i - 1] == '.' ? i - 1 : i;
      return -1;
    }

    public string AssemblyNameInfo { get; }
    public JetBrains.Util.Dotnet.TargetFrameworkIds.TargetFrameworkId TargetFrameworkId { get; }
    /// <summary>The user's type ("Ns.Outer+Inner").</summary>
    public string NavigationTypeFQN { get; }
    /// <summary>The method's name, or for a lambda the member it is written in.</summary>
    public string TypeMemberName { get; }
    public bool IsLambda { get; }
    public string LambdaEnclosingMethod { get; }
    /// <summary>The parameter types as the presenter shows them.</summary>
    public string Signature { get; }
    public SignaturePresenter SignaturePresenter { get; }
  }
}

namespace JetBrains.DotTrace.Dal.Timeline.NewMetadata.Navigation
{
  public static class ETWNavigation
  {
    /// <summary>The navigation info of a method as ETW names it: its name, its type ("Ns.Outer+Inner") and its signature
    /// ("instance void  (int32,class System.String)", whose parameters are taken).</summary>
    public static JetBrains.Common.Util.Metadata.Navigation.CallTreeNavigationInfo BuildCallTreeNavigationInfoFromETW(string name, string namespaceAndType,
      string etwSignature) =>
      new JetBrains.Common.Util.Metadata.Navigation.CallTreeNavigationInfo(null,
        namespaceAndType + "." + name + (etwSignature.IndexOf('(') is var open && open >= 0 ? etwSignature.Substring(open) : "()"));
  }
}

namespace JetBrains.Common.Util.Metadata.Navigation.ETW
{
  public class TimelineTypeNavigationInfo
  {
    public TimelineTypeNavigationInfo(string typeFqn, string assemblyName, JetBrains.Util.Dotnet.TargetFrameworkIds.TargetFrameworkId targetFrameworkId)
    {
      TypeFQN = typeFqn;
      AssemblyName = assemblyName;
    }

    public string TypeFQN { get; }
    public string AssemblyName { get; }
  }

  public class TimelineMethodNavigationInfo
  {
    public TimelineMethodNavigationInfo(CallTreeNavigationInfo info) { Info = info; }

    public CallTreeNavigationInfo Info { get; }

    /// <summary>"Type.Method", the type without its namespace.</summary>
    public string GetShortTypeMemberName()
    {
      var type = Info.NavigationTypeFQN;
      return type.Substring(type.LastIndexOf('.') + 1).Replace('+', '.') + "." + Info.TypeMemberName;
    }
  }
}

namespace JetBrains.Common.Util.Navigation
{
  /// <summary>The navigation info as the code's search takes it: a snapshot function's frame (dotTrace), or the names of
  /// a type, a member or a nested function (the coverage tool's).</summary>
  public class NavigationInfoContainer
  {
    public NavigationInfoContainer(CallTreeNavigationInfo info) { Info = info; }

    private NavigationInfoContainer() { }

    public CallTreeNavigationInfo Info { get; }

    public sealed class Type : NavigationInfoContainer
    {
      public Type(ITypeNavigationInfo info) { TypeInfo = info; }
      public ITypeNavigationInfo TypeInfo { get; }
    }

    public sealed class PropertyOrEvent : NavigationInfoContainer
    {
      public PropertyOrEvent(IPropertyOrEventNavigationInfo info) { MemberInfo = info; }
      public IPropertyOrEventNavigationInfo MemberInfo { get; }
    }

    public sealed class Method : NavigationInfoContainer
    {
      public Method(IMethodNavigationInfo info) { MethodInfo = info; }
      public IMethodNavigationInfo MethodInfo { get; }
    }

    public sealed class NestedFunction : NavigationInfoContainer
    {
      public NestedFunction(INestedFunctionNavigationInfo info) { FunctionInfo = info; }
      public INestedFunctionNavigationInfo FunctionInfo { get; }
    }
  }

  public interface ITypeNavigationInfo
  {
    /// <summary>"Ns.Outer+Inner".</summary>
    string GetFullyQualifiedTypeName();
    bool TryGetAssemblyName(out string assemblyName);
    bool TryGetAssemblyNameInfo(out JetBrains.Metadata.Utils.AssemblyNameInfo assemblyNameInfo);
    bool TryGetPlatformID(out JetBrains.Util.Dotnet.TargetFrameworkIds.TargetFrameworkId platformId);
  }

  public interface ITypeMemberNavigationInfo
  {
    ITypeNavigationInfo GetDeclaringTypeNavigationInfo();
    string GetShortTypeMemberName();
    bool TryGetExplicitlyImplementedInterfaceSignature(out string signature, out SignaturePresenter signaturePresenter);
  }

  public interface IPropertyOrEventNavigationInfo : ITypeMemberNavigationInfo { }

  public interface IMethodNavigationInfo : ITypeMemberNavigationInfo
  {
    bool TryGetMethodSignature(out string signature, out SignaturePresenter signaturePresenter);
  }

  public interface INestedFunctionPathItem
  {
    string Signature { get; }
  }

  public sealed class LambdaPathItem : INestedFunctionPathItem
  {
    public LambdaPathItem(int index, string signature)
    {
      Index = index;
      Signature = signature;
    }

    public int Index { get; }
    public string Signature { get; }
  }

  public sealed class LocalFunctionPathItem : INestedFunctionPathItem
  {
    public LocalFunctionPathItem(string shortName, string signature)
    {
      ShortName = shortName;
      Signature = signature;
    }

    public string ShortName { get; }
    public string Signature { get; }
  }

  public interface INestedFunctionNavigationInfo
  {
    IMethodNavigationInfo GetParentMethodNavigationInfo();
    SignaturePresenter GetSignaturePresenter();
    string GetSignature();
    bool TryGetNestedFunctionsPath(out IEnumerable<INestedFunctionPathItem> nestedFunctionsPath);
  }

  /// <summary>The signatures of the code's elements, as the coverage tool presents them.</summary>
  public static class PsiSignaturesFactory
  {
    private sealed class Getter<T> : IGetter<T>
    {
      private readonly Func<T> myGet;
      public Getter(Func<T> get) { myGet = get; }
      public T Get() => myGet();
    }

    public static TypeSignature CreateTypeSignature(IDeclaredType type) => new TypeSignature(type?.GetClrName().FullName ?? "");

    public static TypeInfoSignature CreateTypeInfoSignature(ITypeElement type) => new TypeInfoSignature(type.GetClrName().FullName);

    public static MethodSignature CreateMethodSignature(IParametersOwner function) =>
      new MethodSignature(
        new Getter<FunctionSignature>(() => new FunctionSignature(new Getter<TypeSignature>(() => CreateTypeSignature(function.ReturnType)),
          new Getter<ParameterSignature[]>(() => function.Parameters.Select(p => new ParameterSignature(p.ShortName, CreateTypeSignature(p.Type))).ToArray()))),
        new Getter<string[]>(() => function.TypeParameterNames),
        new Getter<TypeInfoSignature>(() => function is ITypeMember member && member.GetContainingType() is ITypeElement type ? CreateTypeInfoSignature(type) : null));
  }

  public static class NavigationInfoContainerBuilder
  {
    public static NavigationInfoContainer Build(CallTreeNavigationInfo info) => new NavigationInfoContainer(info);
  }

  public static class PsiMatchingEx
  {
    /// <summary>"Ns.Outer+Inner", as metadata names the type.</summary>
    public static string GetFullClrName(this ITypeElement type) => type.GetClrName().FullName;

    public static bool MatchType(this ITypeElement type, TimelineTypeNavigationInfo info) => type.GetFullClrName() == info.TypeFQN;

    /// <summary>The parameter types as ETW writes them (IL keywords for the built-in types).</summary>
    public static FunctionSignatureDefinition CreateMethodSignature(this IParametersOwner owner) =>
      new FunctionSignatureDefinition(owner.Parameters.Select(parameter => IlName(parameter.Type.GetClrName().FullName)).ToArray());

    private static readonly Dictionary<string, string> ourIlNames = new Dictionary<string, string>
    {
      ["System.Void"] = "void", ["System.Boolean"] = "bool", ["System.Char"] = "char", ["System.SByte"] = "int8",
      ["System.Byte"] = "unsigned int8", ["System.Int16"] = "int16", ["System.UInt16"] = "unsigned int16",
      ["System.Int32"] = "int32", ["System.UInt32"] = "unsigned int32", ["System.Int64"] = "int64",
      ["System.UInt64"] = "unsigned int64", ["System.Single"] = "float32", ["System.Double"] = "float64",
      ["System.IntPtr"] = "native int", ["System.UIntPtr"] = "native unsigned int",
    };

    private static string IlName(string clrName) =>
      ourIlNames.TryGetValue(clrName.TrimEnd('[', ']'), out var il) ? il + clrName.Substring(clrName.TrimEnd('[', ']').Length) : clrName;
  }

  /// <summary>Finds the code of a snapshot's function in the solution, and the places where it is declared.</summary>
  public static class PsiNavigationHelper
  {
    public static IEnumerable<IDeclaredElement> GetDeclaredElementsByNavigationInfo(ISolution solution, NavigationInfoContainer container, bool exact)
    {
      switch (container)
      {
        case NavigationInfoContainer.Type type:
          return solution.GetPsiServices().GetTypeElements(type.TypeInfo.GetFullyQualifiedTypeName());
        case NavigationInfoContainer.PropertyOrEvent member:
          return Members(solution, member.MemberInfo);
        case NavigationInfoContainer.Method methodContainer:
          return Members(solution, methodContainer.MethodInfo).Where(m => !methodContainer.MethodInfo.TryGetMethodSignature(out var signature, out var presenter) ||
            string.IsNullOrEmpty(signature) || m is IParametersOwner function && presenter.GetPresentation(PsiSignaturesFactory.CreateMethodSignature(function), null) == signature);
        // a nested function is found in the method around it
        case NavigationInfoContainer.NestedFunction nested:
          return GetDeclaredElementsByNavigationInfo(solution, new NavigationInfoContainer.Method(nested.FunctionInfo.GetParentMethodNavigationInfo()), exact);
      }
      var info = container.Info;
      var types = solution.GetPsiServices().GetTypeElements(info.NavigationTypeFQN);
      if (info.IsLambda)
        return types.SelectMany(type => type.GetMembers()).Where(member => member.ShortName == info.TypeMemberName);
      var method = new TimelineMethodNavigationInfo(info);
      return types.SelectMany(type => type.GetMembers())
        .SelectMany(member => member is IProperty property ? new ITypeMember[] { property.Getter, property.Setter } : new[] { member })
        .OfType<IFunction>().Where(function => Psi.PsiMethodMatchingEx.MatchMethod(function, method));
    }

    private static IEnumerable<ITypeMember> Members(ISolution solution, ITypeMemberNavigationInfo info) =>
      solution.GetPsiServices().GetTypeElements(info.GetDeclaringTypeNavigationInfo().GetFullyQualifiedTypeName())
        .SelectMany(type => type.GetMembers()).Where(member => member.ShortName == info.GetShortTypeMemberName());

    public static IEnumerable<ReSharper.Feature.Services.Navigation.ProjectFileTextRange> GetProjectFileTextRangesByDeclaredElement(ISolution solution, IDeclaredElement element) =>
      element.GetDeclarations().Select(declaration => new ReSharper.Feature.Services.Navigation.ProjectFileTextRange(declaration.GetSourceFilePath(), declaration.GetNameOffset()));
  }
}

namespace JetBrains.Common.Util.Navigation.Psi
{
  public static class PsiMethodMatchingEx
  {
    /// <summary>The same type, name and parameter types.</summary>
    public static bool MatchMethod(this IFunction function, TimelineMethodNavigationInfo info)
    {
      var type = function.GetContainingType();
      return type != null && type.MatchType(new TimelineTypeNavigationInfo(info.Info.NavigationTypeFQN, info.Info.AssemblyNameInfo, info.Info.TargetFrameworkId)) &&
             function.ShortName == info.Info.TypeMemberName && !info.Info.IsLambda &&
             info.Info.SignaturePresenter.GetPresentation(function.CreateMethodSignature(), null) == info.Info.Signature;
    }
  }
}
