/*
 * Creates a temporary directory whose deletion is tied to a Lifetime. The path is the system temp
 * path, then a fixed subfolder, then the caller's relative path. When the lifetime ends, the
 * directory is deleted recursively. If that delete fails with an access error, a background thread
 * keeps retrying.
 */
using System;
using System.IO;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface
{
  public static class TemporaryDirectoriesHelper
  {
    [NotNull]
    public static string CreateTemporaryDirectory(Lifetime lifetime, RelativePath relativePath)
    {
      var directoryPath = FileSystemDefinition
        .GetTempPath()
        .Combine("Contoso")
        .Combine(relativePath)
        .FullPath;

      // CreateDirectory also creates any missing parent folders and does nothing if the directory
      // already exists.
      Directory.CreateDirectory(directoryPath);

      lifetime.AddAction(() =>
        {
          // If the directory is already gone, the end-of-lifetime action stops here.
          if (!Directory.Exists(directoryPath))
            return;

          try
          {
            Directory.Delete(directoryPath, true);
          }
          catch (UnauthorizedAccessException)
          {
            // OpenCover might not release the native DLL instantaneously
            RemoveDirectoryInSeparateThread(directoryPath);
          }
        });

      return directoryPath;
    }

    private static void RemoveDirectoryInSeparateThread(string directoryPath)
    {
      // A new thread starts on every call, so two threads can end up retrying the same path.
      new Thread(() =>
      {
        Logger.Catch(() =>
        {
          // tries starts at 10 and is decremented after each check, so the loop runs at most ten
          // times. With a one-second sleep after each access failure, it gives up after about ten
          // seconds. Any other exception stops the loop and is handed to Logger.Catch.
          var tries = 10;
          while (tries-- > 0)
          {
            if (!Directory.Exists(directoryPath))
              break;

            try
            {
              Directory.Delete(directoryPath, true);
            }
            catch (UnauthorizedAccessException)
            {
              Thread.Sleep(1000);
              continue;
            }

            break;
          }
        });
      }).Start(); // yeah, we can have parallel removing threads, we don't really care.
    }
  }
}
