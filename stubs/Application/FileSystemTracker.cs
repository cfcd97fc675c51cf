// Stand-in for the platform's file system tracker (JetBrains.Application.FileSystemTracker): the IDE watches the files of
// the solution; here nothing is watched, so there are no changes to leave out either.
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace JetBrains.Application.FileSystemTracker
{
  public interface IFileSystemTracker
  {
    void IgnoreChangesInFolder(Lifetime lifetime, FileSystemPath folder);
  }

  [ShellComponent]
  public class FileSystemTracker : IFileSystemTracker
  {
    public void IgnoreChangesInFolder(Lifetime lifetime, FileSystemPath folder) { }
  }
}
