/*
 * Wraps a native local scope of a method. It reads the start and end IL offsets at construction,
 * then creates the children, locals and parent wrappers on first access and caches them. Import
 * scopes are not read from the native scope; they are matched from the fallback reader's scope
 * tree for the same method token.
 */
using System.Collections.Generic;
using System.Linq;
using Debugger.Common.ManagedSymbols.PdbSymbols;
using JetBrains.Annotations;
using JetBrains.Util;
using Microsoft.DiaSymReader;

namespace Debugger.Common.ManagedSymbols.UnmangedSymbols;

public class SymManagedScope : IManagedLocalScope
{
  private readonly Microsoft.DiaSymReader.ISymUnmanagedScope myScope;
  private IManagedLocalScope[] myChildren;
  private IManagedLocalVariable[] myVariables;
  private readonly SymManagedMethod myMethod;
  private IManagedLocalScope myParent;
  /// <summary>
  /// Needed because null is a valid cached parent for the root scope.
  /// </summary>
  private bool myHasFetchedParent;
  private IManagedImportScope myImportScope;

  public IManagedSymbolMethod Method => myMethod;

  public int StartOffset { get; }

  public int EndOffset { get; }

  public IManagedLocalScope Parent
  {
    get
    {
      if (myHasFetchedParent)
        return myParent;
      myHasFetchedParent = true;
      return myParent = GetParent();
    }
  }

  public IManagedImportScope ImportScope
  {
    get
    {
      // Only a non-null result is cached, so a failed or empty lookup is repeated on each access.
      if (myImportScope != null)
        return myImportScope;
      var logger = myMethod.Reader.Logger;
      return myImportScope = logger.Catch(() =>
      {
        var fallBackSymbolReader = myMethod.Reader.TryGetFallBackReader();
        if (fallBackSymbolReader == null)
        {
          logger.Warn("Fallback reader is null");
          return null;
        }

        var rangeMethod = fallBackSymbolReader?.GetMethod(myMethod.Token);
        if (rangeMethod == null)
        {
          logger.Warn($"Could not get method for token: {myMethod.Token} from fallback reader");
          return null;
        }

        // Descends from the root, at each level taking the first child whose range encloses this
        // scope. For example, for this scope 4–20 under a root 0–50 with a child 2–30, the walk
        // goes from the root to 2–30, then stops at an exact 4–20 match. If no child encloses it,
        // the result is null.
        for (var scope = rangeMethod.RootScope; scope != null; scope = scope.Children.FirstOrDefault(x => x.StartOffset <= StartOffset && EndOffset <= x.EndOffset))
          if (scope.StartOffset == StartOffset && scope.EndOffset == EndOffset)
            return scope.ImportScope;
        return null;
      });
    }
  }

  public SymManagedScope([NotNull] Microsoft.DiaSymReader.ISymUnmanagedScope scope, [NotNull] SymManagedMethod method)
  {
    myScope = scope;
    myMethod = method;
    StartOffset = scope.GetStartOffset();
    EndOffset = scope.GetEndOffset();
  }

  public IReadOnlyList<IManagedLocalScope> Children
  {
    get
    {
      if (myChildren != null)
        return myChildren;
      return myChildren = myScope.GetChildren().Select(x => new SymManagedScope(x, myMethod)).ToArray();
    }
  }

  public IReadOnlyList<IManagedLocalVariable> LocalVariables
  {
    get
    {
      if (myVariables != null)
        return myVariables;
      return myVariables = myScope.GetLocals().Select(x => new SymManagedVariable(x)).ToArray();
    }
  }

  [CanBeNull]
  private IManagedLocalScope GetParent()
  {
    myScope.GetParent(out var scope);
    if (scope == null)
      return null;
    // The parent is a fresh wrapper, not the instance whose Children produced this scope.
    return new SymManagedScope(scope, myMethod);
  }
}
