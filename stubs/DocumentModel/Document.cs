// Stand-in for the platform's text documents (JetBrains.Text, JetBrains.DocumentModel, JetBrains.DocumentManagers):
// a project file's document holds the file's text, decoded with the encoding its bytes show (a BOM, else UTF-8); an edit,
// or the file changed on disk, changes the document and is reported through the change manager.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using JetBrains.Application.changes;
using JetBrains.DocumentModel;
using JetBrains.DocumentManagers.impl;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Text;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace JetBrains.Text
{
  public interface IBuffer
  {
    int Length { get; }
    void CopyTo(int sourceIndex, char[] destinationArray, int destinationIndex, int length);
  }

  public sealed class StringBuffer : IBuffer
  {
    private readonly string myText;

    public StringBuffer(string text) { myText = text; }

    public int Length => myText.Length;
    public override string ToString() => myText;
    public void CopyTo(int sourceIndex, char[] destinationArray, int destinationIndex, int length) =>
      myText.CopyTo(sourceIndex, destinationArray, destinationIndex, length);
  }
}

namespace JetBrains.DocumentModel
{
  public interface IDocument
  {
    IBuffer Buffer { get; }
    Encoding Encoding { get; }
    /// <summary>What the document is (its file's path).</summary>
    string Moniker { get; }
    /// <summary>Grows with each change of the text.</summary>
    int LastModificationStamp { get; }
    void ReplaceText(TextRange range, string text);
    DocumentRange DocumentRange { get; }
    /// <summary>A marker of the range that follows the document's edits.</summary>
    IRangeMarker CreateRangeMarker(TextRange range);
  }

  /// <summary>A range of a document's text.</summary>
  public readonly struct DocumentRange
  {
    public DocumentRange(IDocument document, TextRange textRange)
    {
      Document = document;
      TextRange = textRange;
    }

    /// <summary>The empty range at the offset.</summary>
    public DocumentRange(IDocument document, int offset) : this(document, new TextRange(offset, offset)) { }

    public IDocument Document { get; }
    public TextRange TextRange { get; }

    public bool IsValid() => Document != null && TextRange.StartOffset >= 0 && TextRange.EndOffset <= Document.Buffer.Length;
    public DocumentRange Shift(int offset) => new DocumentRange(Document, TextRange.Shift(offset));

    public static implicit operator TextRange(DocumentRange range) => range.TextRange;
    public override string ToString() => TextRange.ToString();
  }

  /// <summary>A place in a document's text.</summary>
  public readonly struct DocumentOffset
  {
    public DocumentOffset(IDocument document, int offset)
    {
      Document = document;
      Offset = offset;
    }

    public IDocument Document { get; }
    public int Offset { get; }
  }

  /// <summary>A range that moves with the edits before it and grows or shrinks with those within it.</summary>
  public interface IRangeMarker
  {
    IDocument Document { get; }
    DocumentRange DocumentRange { get; }
    TextRange Range { get; }
    bool IsValid { get; }
    /// <summary>Whether text typed at the start (end) of the range joins it.</summary>
    bool IsGreedyToLeft { get; set; }
    bool IsGreedyToRight { get; set; }
    /// <summary>Whether text typed into the empty range joins it.</summary>
    bool ReallyGreedy { get; set; }
  }

  /// <summary>A document's line, counted from 0.</summary>
  public sealed class DocLine { }

  /// <summary>A column of a document's line, counted from 0.</summary>
  public sealed class DocColumn { }

  public readonly struct DocumentCoords
  {
    public DocumentCoords(Int32<DocLine> line, Int32<DocColumn> column)
    {
      Line = line;
      Column = column;
    }

    public Int32<DocLine> Line { get; }
    public Int32<DocColumn> Column { get; }

    public override string ToString() => $"({Line}:{Column})";
  }

  public static class DocumentLinesEx
  {
    private static IReadOnlyList<TextRange> Lines(IDocument document)
    {
      var text = document.Buffer.ToString();
      var lines = new List<TextRange>();
      var start = 0;
      for (var i = 0; i < text.Length; i++)
        if (text[i] == '\n')
        {
          lines.Add(new TextRange(start, i > start && text[i - 1] == '\r' ? i - 1 : i));
          start = i + 1;
        }
      lines.Add(new TextRange(start, text.Length));
      return lines;
    }

    public static Int32<DocLine> GetLineCount(this IDocument document) => (Int32<DocLine>) Lines(document).Count;
    public static int GetLineStartOffset(this IDocument document, Int32<DocLine> line) => Lines(document)[(int) line].StartOffset;
    public static int GetLineEndOffsetNoLineBreak(this IDocument document, Int32<DocLine> line) => Lines(document)[(int) line].EndOffset;
    public static string GetLineText(this IDocument document, Int32<DocLine> line) => document.GetText(Lines(document)[(int) line]);
    public static string GetText(this IDocument document, TextRange range) => document.Buffer.ToString().Substring(range.StartOffset, range.Length);

    public static IRangeMarker CreateRangeMarkerWithMappingToDocument(this TextRange range, IDocument document) => document.CreateRangeMarker(range);
    public static IRangeMarker CreateRangeMarker(this TextRange range, IDocument document) => document.CreateRangeMarker(range);

    public static DocumentCoords GetCoordsByOffset(this IDocument document, int offset)
    {
      var lines = Lines(document);
      var line = lines.Count - 1;
      while (line > 0 && lines[line].StartOffset > offset) line--;
      return new DocumentCoords((Int32<DocLine>) line, (Int32<DocColumn>) (offset - lines[line].StartOffset));
    }

    /// <summary>The range between the coordinates of a PDB's sequence point (lines and columns from 1), invalid when
    /// the document has no such lines.</summary>
    public static TextRange TextRangeFromSequencePointCoords(this IDocument document, Int32<DocLine> startLine, Int32<DocColumn> startColumn,
      Int32<DocLine> endLine, Int32<DocColumn> endColumn)
    {
      var lines = Lines(document);
      int Offset(Int32<DocLine> line, Int32<DocColumn> column) =>
        (int) line < 1 || (int) line > lines.Count ? -1 : Math.Min(lines[(int) line - 1].StartOffset + Math.Max(0, (int) column - 1), lines[(int) line - 1].EndOffset);
      var start = Offset(startLine, startColumn);
      var end = Offset(endLine, endColumn);
      return start < 0 || end < start ? TextRange.InvalidRange : new TextRange(start, end);
    }

    /// <summary>The document's file (its moniker), or the empty path.</summary>
    public static FileSystemPath TryGetFilePath(this IDocument document) => FileSystemPath.TryParse(document.Moniker);

    public static string GetShortDocumentMoniker(this IDocument document) => System.IO.Path.GetFileName(document.Moniker);
  }

  /// <summary>A change about to be made to a document.</summary>
  public sealed class DocumentChange
  {
    public DocumentChange(IDocument document, int oldModificationStamp)
    {
      Document = document;
      OldModificationStamp = oldModificationStamp;
    }

    public IDocument Document { get; }
    public int OldModificationStamp { get; }
  }

  public sealed class Document : IDocument
  {
    private readonly Action<DocumentChange> myChanging;
    private readonly Action<ProjectFileDocumentChange> myChanged;

    public Document(IBuffer buffer, Encoding encoding, string moniker, Action<DocumentChange> changing, Action<ProjectFileDocumentChange> changed)
    {
      Buffer = buffer;
      Encoding = encoding;
      Moniker = moniker;
      myChanging = changing;
      myChanged = changed;
    }

    public IBuffer Buffer { get; private set; }
    public Encoding Encoding { get; }
    public string Moniker { get; }
    public int LastModificationStamp { get; private set; }
    public DocumentRange DocumentRange => new DocumentRange(this, new TextRange(0, Buffer.Length));
    private readonly List<WeakReference<RangeMarker>> myRangeMarkers = new List<WeakReference<RangeMarker>>();

    public IRangeMarker CreateRangeMarker(TextRange range)
    {
      var marker = new RangeMarker(this, range);
      lock (myRangeMarkers) myRangeMarkers.Add(new WeakReference<RangeMarker>(marker));
      return marker;
    }

    public void ReplaceText(TextRange range, string text)
    {
      var old = Buffer.ToString();
      myChanging(new DocumentChange(this, LastModificationStamp));
      Buffer = new StringBuffer(old.Substring(0, range.StartOffset) + text + old.Substring(range.EndOffset));
      LastModificationStamp++;
      lock (myRangeMarkers)
      {
        myRangeMarkers.RemoveAll(reference => !reference.TryGetTarget(out _));
        foreach (var reference in myRangeMarkers)
          if (reference.TryGetTarget(out var marker)) marker.Change(range, text.Length);
      }
      myChanged(new ProjectFileDocumentChange(this, range, text));
    }

    internal void SetText(string text) => ReplaceText(new TextRange(0, Buffer.Length), text);

    private sealed class RangeMarker : IRangeMarker
    {
      private TextRange myRange;

      public RangeMarker(IDocument document, TextRange range)
      {
        Document = document;
        myRange = range;
      }

      public IDocument Document { get; }
      public DocumentRange DocumentRange => new DocumentRange(Document, myRange);
      public TextRange Range => myRange;
      public bool IsValid => true;
      public bool IsGreedyToLeft { get; set; }
      public bool IsGreedyToRight { get; set; } = true;
      public bool ReallyGreedy { get; set; }

      /// <summary>The old range replaced by text of the new length: offsets after it move, those within it go to its end;
      /// text typed at an end of the range joins it as that end is greedy.</summary>
      public void Change(TextRange old, int newLength)
      {
        int Move(int offset, bool keepAtInsertion) => old.Length == 0 && offset == old.StartOffset && keepAtInsertion ? offset :
          offset >= old.EndOffset ? offset - old.Length + newLength : offset > old.StartOffset ? old.StartOffset + newLength : offset;
        var start = Move(myRange.StartOffset, IsGreedyToLeft);
        myRange = new TextRange(start, Math.Max(start, Move(myRange.EndOffset, !IsGreedyToRight)));
      }
    }
  }
}

namespace JetBrains.DocumentManagers.impl
{
  public sealed class ProjectFileDocumentChange
  {
    public ProjectFileDocumentChange(IDocument document, TextRange oldExtent, string newText)
    {
      Document = document;
      OldExtent = oldExtent;
      NewText = newText;
    }

    public IDocument Document { get; }
    /// <summary>The document's project file (set by the document manager that tells the change).</summary>
    public JetBrains.ProjectModel.IProjectFile ProjectFile { get; internal set; }
    public TextRange OldExtent { get; }
    public string NewText { get; }
    public int NewLength => NewText.Length;
    public int OldLength => OldExtent.Length;
  }
}

namespace JetBrains.DocumentManagers
{
  [SolutionComponent]
  public class DocumentManager
  {
    private readonly Dictionary<IProjectFile, IDocument> myDocuments = new Dictionary<IProjectFile, IDocument>();
    private readonly ChangeManager myChangeManager;

    public DocumentManager(Lifetime lifetime, ISolution solution, ChangeManager changeManager)
    {
      myChangeManager = changeManager;
      // a file changed on disk (or replaced by another moved over it, as editors save) changes its open document, as
      // the IDE reloads it
      var watcher = new FileSystemWatcher(solution.SolutionDirectory.FullPath) { IncludeSubdirectories = true };
      FileSystemEventHandler reload = (_, args) =>
      {
        KeyValuePair<IProjectFile, IDocument> open;
        lock (myDocuments) open = myDocuments.FirstOrDefault(pair => pair.Key.Location.FullPath == args.FullPath);
        if (open.Value is Document document && TryRead(open.Key, out var text, out Encoding _) && text != document.Buffer.ToString())
          document.SetText(text);
      };
      watcher.Changed += reload;
      watcher.Renamed += (sender, args) => reload(sender, args);
      watcher.EnableRaisingEvents = true;
      lifetime.OnTermination(watcher);
    }

    public IChangeProvider ChangeProvider { get; } = new DocumentChangeProvider();
    public JetBrains.DataFlow.ISignal<DocumentChange> BeforeAnyDocumentChanged { get; } = new JetBrains.DataFlow.Signal<DocumentChange>("BeforeAnyDocumentChanged");

    public IProjectFile TryGetProjectFile(IDocument document)
    {
      lock (myDocuments) return myDocuments.FirstOrDefault(pair => pair.Value == document).Key;
    }

    public FileSystemPath TryGetDocumentFilePath(IDocument document) => TryGetProjectFile(document)?.Location;

    public IDocument TryGetDocument(IProjectFile projectFile)
    {
      lock (myDocuments)
      {
        if (myDocuments.TryGetValue(projectFile, out var document)) return document;
        if (!TryRead(projectFile, out var text, out var encoding)) return null;
        document = new Document(new StringBuffer(text), encoding, projectFile.Location.FullPath, BeforeAnyDocumentChanged.Fire,
          change =>
          {
            change.ProjectFile = projectFile;
            myChangeManager.Changed2.Fire(new ChangeEventArgs(new ChangeMap(ChangeProvider, change)));
          });
        return myDocuments[projectFile] = document;
      }
    }

    private static bool TryRead(IProjectFile projectFile, out string text, out Encoding encoding)
    {
      text = null;
      encoding = null;
      byte[] bytes;
      try { bytes = File.ReadAllBytes(projectFile.Location.FullPath); }
      catch (IOException) { return false; } // missing, or still being written
      encoding = DetectEncoding(bytes);
      var preamble = encoding.GetPreamble().Length;
      text = encoding.GetString(bytes, preamble, bytes.Length - preamble);
      return true;
    }

    private static Encoding DetectEncoding(byte[] bytes)
    {
      foreach (var encoding in new Encoding[] { Encoding.UTF8, Encoding.Unicode, Encoding.BigEndianUnicode })
      {
        var preamble = encoding.GetPreamble();
        if (bytes.Length >= preamble.Length && preamble.Length > 0 && preamble.SequenceEqual(bytes.Take(preamble.Length)))
          return encoding;
      }
      return new UTF8Encoding(false);
    }

    private sealed class DocumentChangeProvider : IChangeProvider { }

    /// <summary>Whether an open document of the project's files holds edits not saved to its file.</summary>
    internal bool HasUnsavedDocuments(IProject project)
    {
      List<KeyValuePair<IProjectFile, IDocument>> open;
      lock (myDocuments) open = myDocuments.Where(pair => Equals(pair.Key.GetProject(), project)).ToList();
      return open.Any(pair => !TryRead(pair.Key, out var text, out Encoding _) || text != pair.Value.Buffer.ToString());
    }
  }
}

namespace JetBrains.ProjectModel
{
  /// <summary>The solution's documents being changed (edited, not yet saved).</summary>
  [SolutionComponent]
  public class SolutionDocumentChangesService
  {
    private readonly JetBrains.DocumentManagers.DocumentManager myDocumentManager;

    public SolutionDocumentChangesService(JetBrains.DocumentManagers.DocumentManager documentManager) { myDocumentManager = documentManager; }

    /// <summary>Whether documents of the project are being changed: their builds and tests would not be what the user sees.</summary>
    public bool HasChanging(IProject project) => myDocumentManager.HasUnsavedDocuments(project);
  }
}

namespace JetBrains.DocumentModel.DataContext
{
  /// <summary>The editor of the context: its document and caret.</summary>
  public sealed class DocumentEditorContext
  {
    public DocumentEditorContext(DocumentOffset caretOffset) { CaretOffset = caretOffset; }

    public DocumentOffset CaretOffset { get; }
  }

  public static class DocumentModelDataConstants
  {
    public static readonly JetBrains.Application.DataContext.DataConstant<DocumentEditorContext> EDITOR_CONTEXT =
      new JetBrains.Application.DataContext.DataConstant<DocumentEditorContext>("EDITOR_CONTEXT");
  }
}
