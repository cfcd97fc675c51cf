// Stand-in for the platform's text documents (JetBrains.Text, JetBrains.DocumentModel, JetBrains.DocumentManagers):
// a project file's document holds the file's text, decoded with the encoding its bytes show (a BOM, else UTF-8).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using JetBrains.Application.changes;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel;
using JetBrains.Text;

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
  }

  public sealed class Document : IDocument
  {
    public Document(IBuffer buffer, Encoding encoding)
    {
      Buffer = buffer;
      Encoding = encoding;
    }

    public IBuffer Buffer { get; }
    public Encoding Encoding { get; }
  }
}

namespace JetBrains.DocumentManagers.impl
{
  public sealed class ProjectFileDocumentChange
  {
    public ProjectFileDocumentChange(IDocument document) { Document = document; }

    public IDocument Document { get; }
  }
}

namespace JetBrains.DocumentManagers
{
  [SolutionComponent]
  public class DocumentManager
  {
    private readonly Dictionary<IProjectFile, IDocument> myDocuments = new Dictionary<IProjectFile, IDocument>();

    public IChangeProvider ChangeProvider { get; } = new DocumentChangeProvider();

    public IDocument TryGetDocument(IProjectFile projectFile)
    {
      lock (myDocuments)
      {
        if (myDocuments.TryGetValue(projectFile, out var document)) return document;
        if (!projectFile.Location.ExistsFile) return null;
        var bytes = File.ReadAllBytes(projectFile.Location.FullPath);
        var encoding = DetectEncoding(bytes);
        var preamble = encoding.GetPreamble().Length;
        document = new Document(new StringBuffer(encoding.GetString(bytes, preamble, bytes.Length - preamble)), encoding);
        return myDocuments[projectFile] = document;
      }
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
  }
}
