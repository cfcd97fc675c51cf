/*
 * Adapts a native sequence point so that its line numbers follow Edit and Continue edits. Visible
 * points add the owning method's CurrentLineOffset to their start and end lines, while columns,
 * the IL offset and hidden points pass through unchanged.
 */
using Debugger.Common.ManagedSymbols.PdbSymbols;
using JetBrains.Annotations;
using JetBrains.Util;
using Microsoft.DiaSymReader;

namespace Debugger.Common.ManagedSymbols.UnmangedSymbols;

public class SymManagedSequencePoint : ManagedSequencePoint
{
  private readonly Microsoft.DiaSymReader.SymUnmanagedSequencePoint mySequencePoint;
  private readonly SymManagedReader myReader;
  private readonly SymManagedMethod myMethod;
  private IManagedSymbolDocument myDocument;

  public override int StartLine
  {
    get
    {
      if (IsHidden) return mySequencePoint.StartLine;

      // Example: a raw start line of 42 with a method offset of 3 gives 45.
      return mySequencePoint.StartLine + myMethod.CurrentLineOffset;
    }
  }

  public override int EndLine
  {
    get
    {
      if (IsHidden) return mySequencePoint.EndLine;

      return mySequencePoint.EndLine + myMethod.CurrentLineOffset;
    }
  }
  public override int StartColumn => mySequencePoint.StartColumn;

  public override int EndColumn => mySequencePoint.EndColumn;

  public override int Offset => mySequencePoint.Offset;

  public override bool IsHidden => mySequencePoint.IsHidden;

  public override IManagedSymbolDocument Document
  {
    get
    {
      // Resolved through the reader's name cache; a null result is logged and not cached, so it is
      // looked up again on the next access.
      if (myDocument != null) return myDocument;
      var document = mySequencePoint.Document;
      var name = document.GetName();
      var doc = myReader.GetManagedDocument(document);
      if (doc == null)
      {
        myReader.Logger.Error($"Could not get managed document for name: {name}");
      }

      return myDocument = doc;
    }
  }

  public SymManagedSequencePoint(
    Microsoft.DiaSymReader.SymUnmanagedSequencePoint sequencePoint, [NotNull] SymManagedReader reader, [NotNull] SymManagedMethod method)
  {
    mySequencePoint = sequencePoint;
    myReader = reader;
    myMethod = method;
  }
}
