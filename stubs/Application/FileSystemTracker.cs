// Stand-in for the platform's file system tracker (JetBrains.Application.FileSystemTracker): the IDE watches the files of
// the solution; here only the files a caller asks for are watched, so there are no changes to leave out either.
using System;
using System.IO;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace JetBrains.Application.FileSystemTracker
{
  public interface IFileSystemTracker
  {
    void IgnoreChangesInFolder(Lifetime lifetime, FileSystemPath folder);
    /// <summary>Tells each change of the file (made, changed, deleted) while the lifetime lasts.</summary>
    void AdviseFileChanges(Lifetime lifetime, FileSystemPath path, Action<FileSystemChangeDelta> handler);
  }

  public enum FileSystemChangeType { ADDED, DELETED, CHANGED }

  public sealed class FileSystemChangeDelta
  {
    public FileSystemChangeDelta(FileSystemChangeType changeType, FileSystemPath oldPath, FileSystemPath newPath)
    {
      ChangeType = changeType;
      OldPath = oldPath;
      NewPath = newPath;
    }

    public FileSystemChangeType ChangeType { get; }
    public FileSystemPath OldPath { get; }
    public FileSystemPath NewPath { get; }
  }

  [ShellComponent]
  public class FileSystemTracker : IFileSystemTracker
  {
    public void IgnoreChangesInFolder(Lifetime lifetime, FileSystemPath folder) { }

    public void AdviseFileChanges(Lifetime lifetime, FileSystemPath path, Action<FileSystemChangeDelta> handler)
    {
      var watcher = new FileSystemWatcher(path.Directory.FullPath, path.Name);
      watcher.Created += (_, args) => handler(new FileSystemChangeDelta(FileSystemChangeType.ADDED, path, path));
      watcher.Changed += (_, args) => handler(new FileSystemChangeDelta(FileSystemChangeType.CHANGED, path, path));
      watcher.Deleted += (_, args) => handler(new FileSystemChangeDelta(FileSystemChangeType.DELETED, path, path));
      watcher.EnableRaisingEvents = true;
      lifetime.OnTermination(watcher);
    }
  }
}
