/*
 * Immutable record of one document edit: the old range it replaced, the new text's length and
 * whether that text is empty, and the modification stamp the document reached after the edit.
 */
using JetBrains.Util;

namespace JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders.SolutionCoverage
{
  public class DocumentChangeInfo
  {
    public TextRange OldRange { get; }
    public int NewRangeLength { get; }
    public bool NewTextIsEmpty { get; }
    public int NewModificationStamp { get; }

    public DocumentChangeInfo(TextRange oldRange, int newRangeLength, bool newTextIsEmpty, int newModificationStamp)
    {
      OldRange = oldRange;
      NewRangeLength = newRangeLength;
      NewTextIsEmpty = newTextIsEmpty;
      NewModificationStamp = newModificationStamp;
    }
  }
}
