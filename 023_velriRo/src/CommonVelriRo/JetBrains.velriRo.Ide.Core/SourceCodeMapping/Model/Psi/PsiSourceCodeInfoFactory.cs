/*
 * Turns a PSI tree node into a SourceCodeInfo that locates the code: assembly, target framework,
 * namespace, nested type names, member name, method signature, and the chain of lambdas and local
 * functions around it. CreateSourceCodeInfoByTreeNode walks from the node up through its parents
 * and skips nodes that are not declarations. Each local function or anonymous method it meets is
 * pushed on a stack through ProcessNestedFunction, and the first enclosing type or type member
 * ends the walk. Because the walk runs inside-out, a lambda's index among its siblings is filled
 * in only when its enclosing function or member is reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Common.SignatureDefinitions;
using JetBrains.Common.Util.Navigation;
using JetBrains.velriRo.Workspace.Contract.SourceCodeMapping;
using JetBrains.Metadata.Reader.API;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.CSharp.DeclaredElements;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.Util;
using PredefinedTypeExtensions = JetBrains.ReSharper.Psi.PredefinedTypeExtensions;

namespace JetBrains.velriRo.Ide.Core.SourceCodeMapping.Model.Psi
{
  public static class PsiSourceCodeInfoFactory
  {
    [CanBeNull]
    public static SourceCodeInfo CreateSourceCodeInfoByTreeNode([NotNull] ITreeNode treeNode)
    {
      // These values carry state between iterations. The stack is created lazily, so it stays null
      // when no nested function encloses the node. previousLambda and previousNestedFunctionInfo
      // hold the innermost lambda found so far whose Index still waits for its enclosing function.
      var nestedFunctionInfos = default(Stack<NestedFunctionInfo>);
      var previousLambda = default(IAnonymousMethod);
      var previousNestedFunctionInfo = default(NestedFunctionInfo);

      for (var node = treeNode; node != null; node = node.Parent)
      {
        IDeclaredElement declaredElement;

        if (node is IMultipleDeclaration)
        {
          // For a declaration such as "int a, b;" only the first declarator's element is used; an
          // empty declarator list skips the node.
          var declaration = ((IMultipleDeclaration)node).Declarators.FirstOrDefault();
          if (declaration == null)
            continue;
          declaredElement = declaration.DeclaredElement;
        }
        else if (node is IDeclaration)
        {
          declaredElement = ((IDeclaration)node).DeclaredElement;
        }
        else
        {
          continue;
        }

        if (declaredElement == null)
          continue;

        if (declaredElement is ILocalFunction localFunction)
        {
          var nestedFunctionInfo = new NestedFunctionInfo
            {
              Signature = SignaturePresenter.Full.GetPresentation(PsiSignaturesFactory.CreateMethodSignature(localFunction), null),
              ShortName = localFunction.ShortName
            };
          ProcessNestedFunction(ref previousLambda, localFunction, nestedFunctionInfo, ref previousNestedFunctionInfo, ref nestedFunctionInfos);
          continue;
        }

        if (declaredElement is IAnonymousMethod anonymousMethod)
        {
          // Index starts at int.MaxValue and is replaced once the enclosing function or member is
          // reached. A local function is identified by ShortName instead and keeps the default
          // Index.
          var nestedFunctionInfo = new NestedFunctionInfo
            {
              Signature = SignaturePresenter.Full.GetPresentation(PsiSignaturesFactory.CreateMethodSignature(anonymousMethod), null),
              Index = int.MaxValue
            };
          ProcessNestedFunction(ref previousLambda, anonymousMethod, nestedFunctionInfo, ref previousNestedFunctionInfo, ref nestedFunctionInfos);
          continue;
        }

        if (declaredElement is ITypeElement typeElement)
        {
          // A node inside an interface yields no info, so the walk ends with null.
          if (typeElement is IInterface)
            return null;

          // Generic arity is written in CLR form: for namespace A.B with Outer<T>.Inner,
          // NamespaceName is "A.B" and TypeNames is ["Outer`1", "Inner"].
          var clrTypeName = typeElement.GetClrName();
          return new SourceCodeInfo
            {
              AssemblyName = typeElement.GetAssemblyName(),
              TargetFrameworkId = typeElement.GetPlatformId(),
              NamespaceName = string.Join(".", clrTypeName.NamespaceNames),
              TypeNames = clrTypeName.TypeNames
                .Select(t => t.TypeParametersNumber == 0 ? t.TypeName : $"{t.TypeName}`{t.TypeParametersNumber}")
                .ToArray()
            };
        }

        // Other declared elements, such as locals or parameters, are skipped and the walk moves up
        // to the parent.
        if (!(declaredElement is ITypeMember typeMember))
          continue;

        var containingType = typeMember.GetContainingType();
        if (containingType == null)
          return null;

        var typeMemberName = typeMember.ShortName;
        var explicitlyImplementedInterface = typeMember.GetExplicitlyImplementedInterface();
        MethodSignature methodSignature = null;
        if (typeMember is IMethod || typeMember is IConstructor)
        {
          var functionDeclaredElement = ((IFunction)typeMember);
          methodSignature = PsiSignaturesFactory.CreateMethodSignature(functionDeclaredElement);
          // The pending lambda sits directly in this method or constructor, so its Index becomes
          // its position among the anonymous methods that precede it here.
          if (previousLambda != null)
          {
            if (functionDeclaredElement is IMethod)
            {
              previousNestedFunctionInfo.Index = functionDeclaredElement.GetCountOfPrecedingAnonymousMethods(previousLambda);
            }
            else
            {
              var ctor = (IConstructor)functionDeclaredElement;
              // A constructor that chains to this(...) does not run field initializers, so
              // counting starts at 0. Otherwise the count first covers field-initializer lambdas
              // of the same staticness, matched by signature, and then adds the lambdas that
              // precede this one in the constructor.
              previousNestedFunctionInfo.Index = ctor.HasThisInitializer()
                                                   ? 0
                                                   : containingType.GetCountOfAnonymousMethodsInFields(previousNestedFunctionInfo.Signature, SignaturePresenter.Full, ctor.IsStatic);
              previousNestedFunctionInfo.Index += ctor.GetCountOfPrecedingAnonymousMethods(previousLambda);
            }
          }
        }
        else if (typeMember is IField)
        {
          // A field with no lambda above the node has no method, so the member name is cleared. A
          // lambda in a field initializer is attributed to the first constructor with the field's
          // staticness, or to an implicit .ctor/.cctor with a parameterless void signature when
          // the type declares none.
          if (previousLambda == null)
          {
            typeMemberName = null;
          }
          else
          {
            var constructor = containingType.Constructors.FirstOrDefault(c => c.IsStatic == typeMember.IsStatic);
            if (constructor != null)
            {
              typeMemberName = constructor.ShortName;
              methodSignature = PsiSignaturesFactory.CreateMethodSignature(constructor);
            }
            else
            {
              typeMemberName = typeMember.IsStatic ? ".cctor" : ".ctor";
              methodSignature = CreateDefaultConstructorSignature(containingType);
            }

            // Here Index is the lambda's position among the anonymous methods in preceding field
            // initializers of the same staticness.
            previousNestedFunctionInfo.Index = containingType.GetCountOfPrecedingAnonymousMethodsInFields(previousLambda, typeMember.IsStatic);
          }
        }

        var typeName = containingType.GetClrName();
        var sourceCodeInfo = new SourceCodeInfo
          {
            AssemblyName = containingType.GetAssemblyName(),
            TargetFrameworkId = containingType.GetPlatformId(),
            NamespaceName = string.Join(".", typeName.NamespaceNames),
            TypeNames = typeName.TypeNames
              .Select(t => t.TypeParametersNumber == 0 ? t.TypeName : $"{t.TypeName}`{t.TypeParametersNumber}")
              .ToArray(),
            TypeMemberName = typeMemberName,
            MethodSignature = SignaturePresenter.Full.GetPresentation(methodSignature, null),
            NestedFunctionsPath = nestedFunctionInfos?.ToArray()
          };
        if (explicitlyImplementedInterface != null)
          sourceCodeInfo.ExplicitlyImplementedInterfaceSignature = SignaturePresenter.Full.GetPresentation(PsiSignaturesFactory.CreateTypeSignature(explicitlyImplementedInterface), null);

        return sourceCodeInfo;
      }

      return null;
    }

    /// <summary>
    /// Sets the pending lambda's Index relative to this nested function, pushes this function's
    /// info, and makes it the new pending entry. For a local function previousLambda becomes null,
    /// so no enclosing function later sets its Index.
    /// </summary>
    private static void ProcessNestedFunction(ref IAnonymousMethod previousLambda, IParametersOwner nestedFunction, NestedFunctionInfo nestedFunctionInfo,
                                              ref NestedFunctionInfo previousNestedFunctionInfo, ref Stack<NestedFunctionInfo> nestedFunctionInfos)
    {
      if (previousLambda != null)
        previousNestedFunctionInfo.Index = nestedFunction.GetCountOfPrecedingAnonymousMethods(previousLambda);
      if (nestedFunctionInfos == null)
        nestedFunctionInfos = new Stack<NestedFunctionInfo>();
      nestedFunctionInfos.Push(nestedFunctionInfo);
      previousLambda = nestedFunction as IAnonymousMethod;
      previousNestedFunctionInfo = nestedFunctionInfo;
    }

    /// <summary>
    /// Builds a signature for a constructor the type does not declare: a void return, an empty
    /// parameter array, an empty string array and containingType's type info, each produced lazily
    /// through Getter.
    /// </summary>
    private static MethodSignature CreateDefaultConstructorSignature(ITypeElement containingType)
    {
      return new MethodSignature(
        new Getter<FunctionSignature>(() =>
                                        new FunctionSignature(new Getter<TypeSignature>(() => PsiSignaturesFactory.CreateTypeSignature(containingType.Module.GetPredefinedType().Void)), new Getter<ParameterSignature[]>(() => EmptyArray<ParameterSignature>.Instance))),
        new Getter<string[]>(() => EmptyArray<string>.Instance),
        new Getter<TypeInfoSignature>(() => PsiSignaturesFactory.CreateTypeInfoSignature(containingType)));
    }

    /// <summary>
    /// Wraps a delegate as IGetter. Each Get call invokes the delegate again, so nothing is cached.
    /// </summary>
    private class Getter<T> : IGetter<T>
    {
      private readonly Func<T> myGetter;

      public Getter(Func<T> getter)
      {
        myGetter = getter;
      }

      public T Get()
      {
        return myGetter.Invoke();
      }
    }
  }
}
