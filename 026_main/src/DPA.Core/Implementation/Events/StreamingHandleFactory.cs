/*
 * Creates a uniquely named backing file in a given directory and returns its open handle together
 * with its path, for use as memory-mapped storage. CreateStreamingHandle passes a random name
 * generator and a platform-specific creator to CreateHandle. CreateHandle tries fresh names until
 * a file is created or the attempts run out. On Windows the file is opened delete-on-close;
 * elsewhere UnlinkStreamingFile removes it explicitly. Each draw from the shared Random is taken
 * under a lock, since System.Random is not thread-safe.
 */
using System;
using System.ComponentModel;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Interop.WinApi;
using JetBrains.Util;
using Microsoft.Win32.SafeHandles;

namespace DPA.Plugin.Implementation.Events
{
  public class StreamingHandleFactory
  {
    public readonly struct FileInfo
    {
      public SafeFileHandle Handle { get; }

      public FileSystemPath Path { get; }

      public FileInfo(SafeFileHandle handle, FileSystemPath path)
      {
        Handle = handle;
        Path = path;
      }
    }

    private static readonly System.Random ourRandom = new System.Random();
    /// <summary>
    /// Total creation attempts in CreateHandle; the sixteenth failure ends the retries with an
    /// exception.
    /// </summary>
    private const uint MaxAttempts = 16;

    /// <summary>
    /// Creates file to and file handle, that can be used to map real memory pages on
    /// OS depended file ("MMS"- for windows, "shared memory" - for unix).
    /// </summary>
    /// <param name="nameGen">Unique Name generator.</param>
    public static unsafe StreamingHandleFactory.FileInfo CreateStreamingHandle(
      [NotNull] FileSystemPath dir,
     System.Func<string> nameGen = null)
    {
      // Without a custom generator, names look like jb.dpa.<six base-36 chars>.mms.
      var result = CreateHandle(dir, nameGen ?? (() => GenerateFilename("mms")), @file =>
      {
        SafeFileHandle handle;
        // Both branches use create-new semantics, so a name that already exists fails and
        // CreateHandle retries with another name. The Windows file is marked temporary and is
        // deleted by the OS when its last handle closes, while read and write sharing allow other
        // openers.
        if (PlatformUtil.IsRunningUnderWindows)
          handle = new SafeFileHandle(
            (IntPtr)Kernel32Dll.CreateFileW(
              @file.FileAccessPath,
              Constants.GenericRead | Constants.GenericWrite | Constants.Delete,
              Constants.FileShareRead | Constants.FileShareWrite,
              null,
              Constants.CreateNew,
              Constants.FileFlagDeleteOnClose | Constants.FileAttributeTemporary,
              null),
            ownsHandle: true);
        else
          handle = @file.OpenFileHandle(
            FileMode.CreateNew,
            System.IO.FileAccess.ReadWrite,
            FileShare.Read | FileShare.Write | FileShare.Delete,
            Constants.FileFlagsAndAttributes.FILE_ATTRIBUTE_NORMAL);
        // An invalid handle becomes an IOException whose inner Win32Exception carries the last OS
        // error; CreateHandle puts that inner message into its final error.
        if (handle.IsInvalid)
          throw new IOException("Can't create mms file", new Win32Exception());
        return handle;
      });
      return result;
    }

    public static void UnlinkStreamingFile(FileSystemPath filePath)
    {
      // mac os and unix mmap will keep open file living, if it's unlinked.
      // so we delete it explicitly only outside of windows
      if (!PlatformUtil.IsRunningUnderWindows)
      {
        filePath.DeleteFile();
      }
    }

    [NotNull]
    private static unsafe string GenerateRandomString()
    {
      uint i;
      lock (ourRandom)
        i = (uint) ((double) ourRandom.NextDouble() * 2176782335.0);
      var value = stackalloc char[6];
      var index = 6;
      // Digits fill the six-char buffer from the end backwards, so the least significant base-36
      // digit is last; e.g. i = 37 puts '1' at index 5 and '1' at index 4 with zeros before,
      // giving "000011". Any digits beyond six are dropped.
      while (index-- > 0)
      {
        value[index] = "0123456789abcdefghijklmnopqrstuvwxyz"[(byte) ((uint) i % 36U)];
        i /= 36U;
      }
      return new string(value, 0, 6);
    }

    private static string GenerateFilename([NotNull] string extWithoutDot)
    {
      if (extWithoutDot == null)
        throw new ArgumentNullException(nameof(extWithoutDot));
      return "jb.dpa." + StreamingHandleFactory.GenerateRandomString() + "." + extWithoutDot;
    }

    private static StreamingHandleFactory.FileInfo CreateHandle(
      [NotNull] FileSystemPath dir,
      [NotNull] System.Func<string> generateUniquePair,
      [NotNull] System.Func<FileSystemPath, SafeFileHandle> creator)
    {
      if ((FileSystemPath) null == dir)
        throw new ArgumentNullException(nameof(dir));
      if (generateUniquePair == null)
        throw new ArgumentNullException(nameof(generateUniquePair));
      if (creator == null)
        throw new ArgumentNullException(nameof(creator));
      if (!dir.IsAbsolute)
        throw new ArgumentException(nameof(dir));
      // A missing directory is created before the first attempt; a relative path was already
      // rejected above.
      if (!dir.ExistsDirectory)
        dir.CreateDirectory();
      var num = StreamingHandleFactory.MaxAttempts;
      while (true)
      {
        var @file = dir / generateUniquePair();
        StreamingHandleFactory.FileInfo fileInfo;
        try
        {
          fileInfo = new StreamingHandleFactory.FileInfo(creator(@file), @file);
        }
        catch (System.Exception ex)
        {
          // num counts down from MaxAttempts, so failures 1 to 15 loop to a new name and the 16th
          // throws, wrapping the last exception and naming the last path tried.
          if (--num == 0U)
            throw new ApplicationException(ex.InnerException is Win32Exception inner
              ? $"Failed to create core file {@file.QuoteIfNeeded()}. {inner.Message}"
              : $"Failed to create core file {@file.QuoteIfNeeded()}.", ex);
          continue;
        }
        return fileInfo;
      }
    }
  }
}
