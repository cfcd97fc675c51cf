// ReSharper disable once CheckNamespace
namespace JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders
{
  /// <summary>
  /// Start and end offsets of one document line, as produced by
  /// PdbStatementRangesConverter.GetDocumentLinesInfo and consumed when PDB statement ranges are
  /// mapped to document text ranges.
  /// </summary>
  public class DocumentLineInfo
  {
    public int StartOffset { get; private set; }
    public int EndOffset { get; private set; }
    public DocumentLineInfo(int startOffset, int endOffset)
    {
      this.StartOffset = startOffset;
      this.EndOffset = endOffset;
    }
  }
}
