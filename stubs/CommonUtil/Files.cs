// Stand-in for dotTrace's common helpers (JetBrains.Common.Util): valid file names, whether a file is
// locked by another, the program's own module.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using JetBrains.Util;

namespace JetBrains.Common.Util
{
  public static class ValidFilenameHelper
  {
    /// <summary>The name with each character a file name may not hold replaced by `_`.</summary>
    public static string BuildValidFileName(string name) =>
      new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
  }

  public static class FilesEx
  {
    /// <summary>Whether another has the file open, so that it cannot be opened alone.</summary>
    public static bool IsFileLocked(string path) => IsLocked(path, FileAccess.Read);

    /// <summary>Whether another has the file open, so that it cannot be opened alone for writing.</summary>
    public static bool IsFileLockedForWrite(FileSystemPath path) => IsLocked(path.FullPath, FileAccess.ReadWrite);

    private static bool IsLocked(string path, FileAccess access)
    {
      try
      {
        new FileStream(path, FileMode.Open, access, FileShare.None).Dispose();
        return false;
      }
      catch (FileNotFoundException)
      {
        return false;
      }
      catch (IOException)
      {
        return true;
      }
    }
  }
}

namespace JetBrains.Common.Util.Interop
{
  public static class OsHelpers
  {
    /// <summary>The file of the program this process runs.</summary>
    public static string GetCallerModuleName() => Process.GetCurrentProcess().MainModule?.FileName;
  }
}
