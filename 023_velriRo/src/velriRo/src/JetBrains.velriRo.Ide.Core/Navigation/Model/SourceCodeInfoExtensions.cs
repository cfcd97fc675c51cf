/*
 * Converts a SourceCodeInfo record into a navigation info container, picking the type,
 * property-or-event, method or nested-function form according to which fields are filled. The
 * private classes implement the navigation info interfaces as plain holders of the values passed
 * to them. One type info is shared by whichever member info is built, and the method info is
 * wrapped again for nested functions. The Try methods report missing optional data through their
 * boolean result, except the signature methods, which always return true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Common.SignatureDefinitions;
using JetBrains.Common.Util.Navigation;
using JetBrains.velriRo.Workspace.Contract.SourceCodeMapping;
using JetBrains.Metadata.Utils;
using JetBrains.Util;
using JetBrains.Util.Dotnet.TargetFrameworkIds;


namespace JetBrains.velriRo.Ide.Core.Navigation.Model
{
  public static class SourceCodeInfoExtensions
  {
    public static NavigationInfoContainer ToNavigationInfoContainer(this SourceCodeInfo sourceCodeInfo)
    {
      // Nested type names are joined with '+' and prefixed by the namespace when one is present.
      // For example, namespace "A.B" with type names ["Outer", "Inner"] gives "A.B.Outer+Inner",
      // and an empty namespace gives "Outer+Inner".
      var typeFullName = StringUtil.IsNullOrEmpty(sourceCodeInfo.NamespaceName)
        ? StringUtil.Join(sourceCodeInfo.TypeNames, "+")
        : sourceCodeInfo.NamespaceName + "." + StringUtil.Join(sourceCodeInfo.TypeNames, "+");

      var typeInfo = new TypeNavigationInfo(typeFullName, sourceCodeInfo.AssemblyName, sourceCodeInfo.TargetFrameworkId);

      // The order of checks decides the kind. No member name means a type, and a member name
      // without a method signature means a property or event. A method signature means a method,
      // which becomes a nested function only when a path is present.
      if (string.IsNullOrEmpty(sourceCodeInfo.TypeMemberName))
        return new NavigationInfoContainer.Type(typeInfo);

      if (string.IsNullOrEmpty(sourceCodeInfo.MethodSignature))
      {
        var propertyInfo = new PropertyOrEventNavigationInfo(typeInfo, sourceCodeInfo.TypeMemberName,
          sourceCodeInfo.ExplicitlyImplementedInterfaceSignature);

        return new NavigationInfoContainer.PropertyOrEvent(propertyInfo);
      }

      var methodInfo = new MethodNavigationInfo(typeInfo, sourceCodeInfo.TypeMemberName,
        sourceCodeInfo.ExplicitlyImplementedInterfaceSignature, sourceCodeInfo.MethodSignature);

      // Only a null path selects a plain method. An empty path still builds a nested function, and
      // its GetSignature throws, because Last has no element to return.
      if (sourceCodeInfo.NestedFunctionsPath == null)
        return new NavigationInfoContainer.Method(methodInfo);

      // Select is deferred, so items are built, and invalid entries throw, only when the path is
      // enumerated. The items are built again on each enumeration.
      var pathItems = sourceCodeInfo.NestedFunctionsPath
        .Select<NestedFunctionInfo, INestedFunctionPathItem>(info =>
        {
          // An entry with a short name and no index is a local function, and one with an index but
          // no short name is a lambda. For example, Index 2 with an empty ShortName gives
          // LambdaPathItem(2, Signature). An entry with both or neither falls through to the
          // exception.
          if (!info.Index.HasValue && !string.IsNullOrEmpty(info.ShortName))
            return new LocalFunctionPathItem(info.ShortName, info.Signature);

          if (info.Index.HasValue && string.IsNullOrEmpty(info.ShortName))
            return new LambdaPathItem(info.Index.Value, info.Signature);

          throw new Exception("Invalid NestedFunctionInfo: " + info);
        });

      var nestedFunctionInfo = new NestedFunctionNavigationInfo(methodInfo, pathItems);
      return new NavigationInfoContainer.NestedFunction(nestedFunctionInfo);
    }

    private class TypeNavigationInfo : ITypeNavigationInfo
    {
      private readonly string myFullyQualifiedTypeName;
      private readonly string myAssemblyName;
      private readonly TargetFrameworkId myTargetFrameworkId;

      public TypeNavigationInfo(string fullyQualifiedTypeName, string assemblyName, TargetFrameworkId targetFrameworkId)
      {
        myFullyQualifiedTypeName = fullyQualifiedTypeName;
        myAssemblyName = assemblyName;
        myTargetFrameworkId = targetFrameworkId;
      }

      public string GetFullyQualifiedTypeName()
      {
        return myFullyQualifiedTypeName;
      }

      /// <summary>
      /// The out value is always assigned, but success is reported only for a non-empty name.
      /// </summary>
      public bool TryGetAssemblyName(out string assemblyName)
      {
        assemblyName = myAssemblyName;
        return !string.IsNullOrEmpty(myAssemblyName);
      }

      /// <summary>
      /// Assembly name info is never supplied, so callers always get null and false.
      /// </summary>
      public bool TryGetAssemblyNameInfo(out AssemblyNameInfo assemblyNameInfo)
      {
        assemblyNameInfo = null;
        return false;
      }

      /// <summary>
      /// Success depends only on whether a framework id was supplied.
      /// </summary>
      public bool TryGetPlatformID(out TargetFrameworkId platformId)
      {
        platformId = myTargetFrameworkId;
        return myTargetFrameworkId != null;
      }
    }

    private class TypeMemberNavigationInfo : ITypeMemberNavigationInfo
    {
      private readonly ITypeNavigationInfo myDeclaringTypeNavigationInfo;
      private readonly string myShortTypeMemberName;
      private readonly string myExplicitlyImplementedInterfaceSignature;

      protected TypeMemberNavigationInfo(ITypeNavigationInfo declaringTypeNavigationInfo,
        string shortTypeMemberName, string explicitlyImplementedInterfaceSignature)
      {
        myDeclaringTypeNavigationInfo = declaringTypeNavigationInfo;
        myShortTypeMemberName = shortTypeMemberName;
        myExplicitlyImplementedInterfaceSignature = explicitlyImplementedInterfaceSignature;
      }

      public ITypeNavigationInfo GetDeclaringTypeNavigationInfo()
      {
        return myDeclaringTypeNavigationInfo;
      }

      public string GetShortTypeMemberName()
      {
        return myShortTypeMemberName;
      }

      /// <summary>
      /// Returns true even when no explicit interface signature was supplied, in which case the out
      /// signature is whatever null or empty value was stored.
      /// </summary>
      public bool TryGetExplicitlyImplementedInterfaceSignature(out string signature,
        out SignaturePresenter signaturePresenter)
      {
        signature = myExplicitlyImplementedInterfaceSignature;
        signaturePresenter = SignaturePresenter.Full;
        return true;
      }
    }

    private class PropertyOrEventNavigationInfo : TypeMemberNavigationInfo, IPropertyOrEventNavigationInfo
    {
      public PropertyOrEventNavigationInfo(ITypeNavigationInfo declaringTypeNavigationInfo, string shortTypeMemberName,
        string explicitlyImplementedInterfaceSignature)
        : base(declaringTypeNavigationInfo, shortTypeMemberName, explicitlyImplementedInterfaceSignature)
      {
      }
    }

    private class MethodNavigationInfo : TypeMemberNavigationInfo, IMethodNavigationInfo
    {
      private readonly string mySignature;

      public MethodNavigationInfo(ITypeNavigationInfo declaringTypeNavigationInfo, string shortTypeMemberName,
        string explicitlyImplementedInterfaceSignature, string signature)
        : base(declaringTypeNavigationInfo, shortTypeMemberName, explicitlyImplementedInterfaceSignature)
      {
        mySignature = signature;
      }

      /// <summary>
      /// Like the interface signature method, this always reports success with the stored signature
      /// and the full presenter.
      /// </summary>
      public bool TryGetMethodSignature(out string signature, out SignaturePresenter signaturePresenter)
      {
        signature = mySignature;
        signaturePresenter = SignaturePresenter.Full;
        return true;
      }
    }

    private class NestedFunctionNavigationInfo : INestedFunctionNavigationInfo
    {
      private readonly IMethodNavigationInfo myParentMethodNavigationInfo;
      private readonly IEnumerable<INestedFunctionPathItem> myNestedFunctionsPath;

      public NestedFunctionNavigationInfo(IMethodNavigationInfo parentMethodNavigationInfo,
        IEnumerable<INestedFunctionPathItem> nestedFunctionsPath)
      {
        myParentMethodNavigationInfo = parentMethodNavigationInfo;
        myNestedFunctionsPath = nestedFunctionsPath;
      }

      public IMethodNavigationInfo GetParentMethodNavigationInfo()
      {
        return myParentMethodNavigationInfo;
      }

      public SignaturePresenter GetSignaturePresenter()
      {
        return SignaturePresenter.Full;
      }

      /// <summary>
      /// A nested function's signature is the signature of the last item in the path, which is the
      /// innermost function.
      /// </summary>
      public string GetSignature()
      {
        return myNestedFunctionsPath.Last().Signature;
      }

      public bool TryGetNestedFunctionsPath(out IEnumerable<INestedFunctionPathItem> nestedFunctionsPath)
      {
        nestedFunctionsPath = myNestedFunctionsPath;
        return true;
      }
    }
  }
}
