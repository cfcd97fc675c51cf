/*
 * Holds three pieces of the statement-markup model: a sorted list of statement ranges behind a
 * read-write lock, a routine that moves those ranges past a text edit, and a converter from PDB
 * line and column positions to text offsets. Reset swaps the whole list under the write lock and
 * raises StatementRangesChanged once the lock is released. UpdateStatementRangesList works on a
 * list passed in and reports each statement it touched through a set the caller supplies. The
 * converter's line table is built once per document text and then reused for every range
 * converted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.Interface;
using JetBrains.velriRo.Workspace.Contract.CoverageTree;
using JetBrains.velriRo.Workspace.Contract.DocumentsMarkup;

namespace JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders
{
  /// <summary>The statement ranges of a document, sorted by their start, under a read-write lock.</summary>
  internal class DocumentStatementRangesCollection : IDocumentStatementRangesCollection
  {
    /// <summary>
    /// Dispose terminates this definition, which also ends the lifetime the change signal was
    /// created with.
    /// </summary>
    private readonly LifetimeDefinition myLifetimeDefinition = Lifetime.Define();
    private readonly Signal<StatementRangesChangedEventArgs> myStatementRangesChanged;

    public DocumentStatementRangesCollection(IEnumerable<StatementTextRange> sortedStatementRanges, bool exactRanges)
    {
      // ToList copies the input, so later changes to the caller's sequence do not reach this
      // collection.
      SortedStatementRangesList = sortedStatementRanges.ToList();
      ExactRanges = exactRanges;
      myStatementRangesChanged = new Signal<StatementRangesChangedEventArgs>(Lifetime, "DocumentStatementRangesCollection.StatementRangesChanged");
    }

    public Lifetime Lifetime => myLifetimeDefinition.Lifetime;
    protected JetReaderWriterLock Lock { get; } = new JetReaderWriterLock();
    public JetReaderWriterLock.Side ReadLock => Lock.ReadLock;
    protected List<StatementTextRange> SortedStatementRangesList { get; private set; }
    public bool ExactRanges { get; private set; }
    public ISignal<StatementRangesChangedEventArgs> StatementRangesChanged => myStatementRangesChanged;

    /// <summary>
    /// Ranges are half-open and compared only at the top level, so nested statements are not
    /// searched. For the query [10,20), [15,25) and [5,11) match but [20,30) does not. An empty
    /// range matches only when it starts exactly at the query's start. The method takes no lock
    /// itself.
    /// </summary>
    public IEnumerable<IStatementTextRange> GetStatementRangesOver(TextRange textRange) =>
      SortedStatementRangesList.Where(range => range.TextRange.StartOffset < textRange.EndOffset && textRange.StartOffset < range.TextRange.EndOffset ||
                                               range.TextRange.Length == 0 && range.TextRange.StartOffset == textRange.StartOffset);

    /// <summary>
    /// Depth-first search in list order, where the first match wins. zIndex is the nesting depth: 0
    /// for a top-level statement, 1 for a statement nested in it, and so on.
    /// </summary>
    public bool TryGetStatementRange(StatementId statementId, out IStatementTextRange statementRange, out int zIndex)
    {
      bool Find(IEnumerable<StatementTextRange> ranges, int depth, out IStatementTextRange found, out int foundDepth)
      {
        foreach (var range in ranges)
        {
          if (range.StatementId.Equals(statementId))
          {
            found = range;
            foundDepth = depth;
            return true;
          }
          if (range.NestedStatements != null && Find(range.NestedStatements, depth + 1, out found, out foundDepth)) return true;
        }
        found = null;
        foundDepth = 0;
        return false;
      }
      return Find(SortedStatementRangesList, 0, out statementRange, out zIndex);
    }

    /// <summary>
    /// The base list never tracks edits, so it reports itself as in sync. Derived classes can
    /// override this.
    /// </summary>
    public virtual bool IsSyncWithDocument() => true;

    public void Reset(int documentModificationStamp, IList<StatementTextRange> sortedStatementRanges, bool exactRanges)
    {
      using (Lock.WriteLock.Using())
        ResetDataUnderWriteLock(documentModificationStamp, sortedStatementRanges, exactRanges);
      // Runs after the using block has released the write lock, so subscribers to the change
      // signal run outside it.
      AfterReset();
    }

    protected virtual void ResetDataUnderWriteLock(int documentModificationStamp, IEnumerable<StatementTextRange> sortedStatementRanges, bool exactRanges)
    {
      SortedStatementRangesList = sortedStatementRanges.ToList();
      ExactRanges = exactRanges;
    }

    protected virtual void AfterReset() => RaiseStatementRangesChangedSignal(StatementRangesChangedEventArgs.AllStatementsChanged);

    protected void RaiseStatementRangesChangedSignal(StatementRangesChangedEventArgs args) => myStatementRangesChanged.Fire(args);

    public void Dispose() => myLifetimeDefinition.Terminate();
  }

  /// <summary>Moves the statement ranges of a document past an edit, and marks those it touched.</summary>
  internal static class StatementRangesUpdater
  {
    /// <param name="oldRange">the text replaced</param>
    /// <param name="newRangeLength">the length of the text put there</param>
    /// <param name="newTextIsEmpty">whether that text is only blanks</param>
    /// <param name="nextSyntheticStatementIndex">gives the index of a statement typed in</param>
    public static void UpdateStatementRangesList(IList<StatementTextRange> ranges, TextRange oldRange, int newRangeLength, bool newTextIsEmpty,
      Func<int> nextSyntheticStatementIndex, ISet<StatementId> changedStatements)
    {
      // Update returns false only when the edit lay wholly outside every top-level statement. Only
      // then, and only if the new text is not blank, is a statement added for it.
      if (!Update(ranges, oldRange, newRangeLength, newTextIsEmpty, changedStatements) && !newTextIsEmpty)
      {
        // text typed outside every statement is a new statement of its own
        var synthetic = new StatementTextRange(new TextRange(oldRange.StartOffset, oldRange.StartOffset + newRangeLength),
          new StatementId(default(CoverageNodeId), nextSyntheticStatementIndex()), true, null);
        var at = 0;
        while (at < ranges.Count && ranges[at].TextRange.StartOffset < synthetic.TextRange.StartOffset) at++;
        ranges.Insert(at, synthetic);
        changedStatements.Add(synthetic.StatementId);
      }
    }

    /// <returns>whether the edit lay within or over a statement</returns>
    private static bool Update(IList<StatementTextRange> ranges, TextRange oldRange, int newRangeLength, bool newTextIsEmpty, ISet<StatementId> changedStatements)
    {
      // delta is how far text after the edit moves. Replacing 3 characters with 5 gives +2.
      var delta = newRangeLength - oldRange.Length;
      var touched = false;
      for (var i = 0; i < ranges.Count; i++)
      {
        var range = ranges[i];
        var start = range.TextRange.StartOffset;
        var end = range.TextRange.EndOffset;
        // A range that ends at or before the edit's start is left as it is, nested statements
        // included.
        if (end <= oldRange.StartOffset && !(end == oldRange.StartOffset && oldRange.Length == 0 && !newTextIsEmpty && start < end && false))
          continue; // before the edit
        if (start >= oldRange.EndOffset && !(oldRange.Length == 0 && start == oldRange.StartOffset && false))
        {
          // A range at or after the edit's end only moves by delta. Its nested statements are
          // moved by the recursive call.
          range.TextRange = new TextRange(start + delta, end + delta); // after the edit
          if (range.NestedStatements != null) Update(range.NestedStatements, oldRange, newRangeLength, newTextIsEmpty, changedStatements);
          continue;
        }
        touched = true;
        if (start >= oldRange.StartOffset && end <= oldRange.EndOffset && newTextIsEmpty)
        {
          // the statement's text is gone
          ranges.RemoveAt(i--);
          changedStatements.Add(range.StatementId);
          continue;
        }
        if (range.NestedStatements != null) Update(range.NestedStatements, oldRange, newRangeLength, newTextIsEmpty, changedStatements);
        // The range stretches to cover both itself and the new text. For [10,20) with [15,18)
        // replaced by 5 characters: delta is 2, the end becomes max(22, 20), giving [10,22). For
        // [10,20) with [5,12) replaced by 3 characters: the result is [5,16).
        range.TextRange = new TextRange(Math.Min(start, oldRange.StartOffset),
          Math.Max(end <= oldRange.EndOffset ? oldRange.StartOffset + newRangeLength : end + delta, oldRange.StartOffset + newRangeLength));
        // Inserting only blanks into a statement stretches its range but keeps it valid and
        // unreported.
        if (!newTextIsEmpty || oldRange.Length > 0)
        {
          range.IsValid = false;
          changedStatements.Add(range.StatementId);
        }
      }
      return touched;
    }
  }

  /// <summary>Turns the lines and columns of a PDB into offsets in a document's text.</summary>
  internal static class PdbStatementRangesConverter
  {
    /// <summary>Where each line of the document starts and ends (its line break left out).</summary>
    public static DocumentLineInfo[] GetDocumentLinesInfo(IDocument document)
    {
      var text = document.Buffer.ToString();
      var lines = new List<DocumentLineInfo>();
      var start = 0;
      // A lone \r, a lone \n and a \r\n pair each end one line. A trailing line is always added,
      // even when it is empty. For "a\r\nb\n" this gives (0,1), (3,4) and (5,5).
      for (var i = 0; i < text.Length; i++)
      {
        if (text[i] != '\n' && text[i] != '\r') continue;
        lines.Add(new DocumentLineInfo(start, i));
        if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
        start = i + 1;
      }
      lines.Add(new DocumentLineInfo(start, text.Length));
      return lines.ToArray();
    }

    public static TextRange ConvertToDocumentTextRange(PdbTextRange range, DocumentLineInfo[] lines)
    {
      int Offset(int line, int column)
      {
        if (line < 1) return 0;
        if (line > lines.Length) return lines[lines.Length - 1].EndOffset;
        var info = lines[line - 1];
        return Math.Min(info.StartOffset + Math.Max(column - 1, 0), info.EndOffset);
      }
      var startOffset = Offset(range.StartLine, range.StartColumn);
      // The end is never allowed before the start, so a reversed PDB range becomes an empty range.
      return new TextRange(startOffset, Math.Max(startOffset, Offset(range.EndLine, range.EndColumn)));
    }
  }
}
