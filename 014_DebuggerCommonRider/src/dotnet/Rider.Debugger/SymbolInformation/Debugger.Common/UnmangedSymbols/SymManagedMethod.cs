/*
 * Adapts a method and a document of a native DiaSymReader reader to the symbol model. Both belong
 * to a SymManagedReader, which answers which documents a method is in and which methods a document
 * has. A method reads its sequence points once, on first access, wrapping each one with the reader
 * and the method itself. It derives its coordinates from those points once as well. Its line
 * offset lives on the method and is changed through IncreaseOffset or its setter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Metadata.Debug;
using Microsoft.DiaSymReader;

namespace Debugger.Common.ManagedSymbols.UnmangedSymbols;

public class SymManagedMethod : IManagedSymbolMethod
{
  private readonly ISymUnmanagedMethod myMethod;
  private readonly Lazy<IReadOnlyList<IManagedSequencePoint>> mySequencePoints;
  private readonly Lazy<ExpressionRange> myCoords;

  public SymManagedReader Reader { get; }
  public uint Token { get; }
  /// <summary>How many lines an edit moved the method since the symbols were read.</summary>
  public int CurrentLineOffset { get; set; }
  /// <summary>Where the method was when first asked.</summary>
  public ExpressionRange Coords => myCoords.Value;

  public SymManagedMethod([NotNull] ISymUnmanagedMethod method, [NotNull] SymManagedReader reader, int lineOffset)
  {
    myMethod = method;
    Reader = reader;
    Token = (uint)method.GetToken();
    CurrentLineOffset = lineOffset;
    mySequencePoints = new Lazy<IReadOnlyList<IManagedSequencePoint>>(() =>
      method.GetSequencePoints().Select(x => (IManagedSequencePoint)new SymManagedSequencePoint(x, reader, this)).ToArray());
    // Computed once, so later changes to CurrentLineOffset do not move Coords.
    myCoords = new Lazy<ExpressionRange>(() =>
    {
      var points = SequencePoints.Where(x => !x.IsHidden).ToList();
      // With no visible points, the result is the default range, whose StartLine of 0 makes
      // IsEmpty true.
      if (points.Count == 0) return default;
      // Example: points (7,1)-(9,2) and (5,9)-(5,20) give first (5,9) and last (9,2), so Coords is
      // (5,9)-(9,2).
      var first = points.OrderBy(x => x.StartLine).ThenBy(x => x.StartColumn).First();
      var last = points.OrderBy(x => x.EndLine).ThenBy(x => x.EndColumn).Last();
      return new ExpressionRange(first.StartLine, first.StartColumn, last.EndLine, last.EndColumn);
    });
  }

  public IReadOnlyList<IManagedSequencePoint> SequencePoints => mySequencePoints.Value;
  public IReadOnlyList<IManagedSymbolDocument> Documents => Reader.GetDocumentsForMethod(Token);
  /// <summary>
  /// A new scope wrapper on each access.
  /// </summary>
  public IManagedLocalScope RootScope => new SymManagedScope(myMethod.GetRootScope(), this);

  public void IncreaseOffset(int lineOffset) => CurrentLineOffset += lineOffset;
}

public class SymManagedDocument : IManagedSymbolDocument
{
  private readonly ISymUnmanagedDocument myDocument;
  private readonly SymManagedReader myReader;

  public SymManagedDocument([NotNull] ISymUnmanagedDocument document, [NotNull] SymManagedReader reader)
  {
    myDocument = document;
    myReader = reader;
    Url = reader.PathResolutionManager.CreateManagedSymbolUrlFrom(document.GetName(), reader.ModuleInfo);
  }

  public IManagedSymbolUrl Url { get; }
  /// <summary>
  /// Always DebugDataOrigin.None for these documents.
  /// </summary>
  public DebugDataOrigin Origin => DebugDataOrigin.None;
  /// <summary>
  /// Asked of the reader on each access.
  /// </summary>
  public IReadOnlyList<IManagedSymbolMethod> Methods => GetMethodsInternal();

  public IReadOnlyList<SymManagedMethod> GetMethodsInternal() => myReader.GetMethodsForDocument(myDocument);
}
