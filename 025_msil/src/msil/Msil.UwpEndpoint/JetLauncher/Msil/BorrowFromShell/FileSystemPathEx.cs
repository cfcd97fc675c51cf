/*
 * Frees a file's path by renaming the existing file, in its own directory, to a hidden, temporary
 * "~name.<UTC timestamp>.MoveAside.Tmp" name. Before that it tries to delete older leftovers of
 * this kind for the same name. A missing file, or one without a directory, is left alone.
 */
using System;
using System.IO;

namespace JetBrains.Launcher.Msil.BorrowFromShell
{
  internal static class FileSystemPathEx
  {
    public static void DoMoveAside(FileInfo path)
    {
      if (path == null)
        throw new ArgumentNullException("path");
      if (!path.Exists)
        return;
      var dir = path.Directory;
      if (dir == null)
        return;
      const string MOVEASIDE_INFIX = ".MoveAside.Tmp";
      foreach (var oldfile in dir.GetFiles("~" + path.Name + ".*" + MOVEASIDE_INFIX, SearchOption.TopDirectoryOnly))
      {
        try
        {
          // Failures are swallowed so that a locked leftover does not stop the move.
          oldfile.Delete();
        }
        catch
        {
        }
      }
      var newname0 = path.Name.EndsWith(MOVEASIDE_INFIX) ? path.Name : "~" + path.Name + "." + DateTime.UtcNow.ToString("yyyy-MM-ddTHH-mm-ss,fffffff") + MOVEASIDE_INFIX;
      var newname = new FileInfo(Path.Combine(dir.FullName, newname0));
      if (!ReferenceEquals(newname, path))
      {
        path.MoveTo(newname.FullName);
        newname.Attributes |= FileAttributes.Hidden | FileAttributes.Temporary;
      }
    }
  }
}
