using System;
using System.IO;
using JetBrains.Common.Ide.Core.DocumentsMarkup;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Debug;
using JetBrains.ProjectModel;
using JetBrains.Util;
using JetBrains.velriRo.Workspace.Contract.DocumentsMarkup;

namespace JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders
{
  public sealed class DocumentSavedStateEventArgs : EventArgs
  {
    public DocumentSavedStateEventArgs(FileSystemPath filePath, DocumentChecksum checksum)
    {
      FilePath = filePath;
      Checksum = checksum;
    }

    public FileSystemPath FilePath { get; }
    public DocumentChecksum Checksum { get; }
  }

  /// <summary>Tells each state of a file saved to disk, by its checksum.</summary>
  public interface IDocumentSavedStatesProvider
  {
    void AdviceSavedStateChanges(Lifetime lifetime, FileSystemPath filePath, Action<DocumentSavedStateEventArgs> handler);
  }

  /// <summary>Watches the file on disk; each write of it is a state saved, told with its SHA-1.</summary>
  [SolutionComponent]
  internal class DocumentSavedStatesProvider : IDocumentSavedStatesProvider
  {
    private readonly IDocumentChecksumsCalculator myChecksumsCalculator;

    public DocumentSavedStatesProvider(IDocumentChecksumsCalculator checksumsCalculator) { myChecksumsCalculator = checksumsCalculator; }

    public void AdviceSavedStateChanges(Lifetime lifetime, FileSystemPath filePath, Action<DocumentSavedStateEventArgs> handler)
    {
      var watcher = new FileSystemWatcher(filePath.Directory.FullPath, filePath.Name);
      watcher.Changed += (_, __) =>
      {
        try
        {
          var checksum = filePath.ReadStream(stream => myChecksumsCalculator.Checksum(stream, HashAlgorithms.Sha1));
          if (lifetime.IsAlive) handler(new DocumentSavedStateEventArgs(filePath, new DocumentChecksum(HashAlgorithms.Sha1, checksum)));
        }
        catch (IOException)
        {
          // still being written: the next change tells the state
        }
      };
      watcher.EnableRaisingEvents = true;
      lifetime.OnTermination(watcher);
    }
  }
}
