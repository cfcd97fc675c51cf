/*
 * Win32 helpers for handles and temporary files. They duplicate a handle from one process into
 * another, mark an open file for deletion on close, and build file names of the form jb.<process
 * id>.<six random characters>.mms. The random characters come from one shared Random guarded by a
 * lock.
 */
using System;
using System.ComponentModel;
using System.IO;
using Microsoft.Win32.SafeHandles;
using JetBrains.Annotations;
using System.Diagnostics;
using JetBrains.Interop.WinApi;
using JetBrains.Util;

namespace DPA.Plugin.Implementation.Util
{

  public static class Handles
  {
    #region MMF temp file handling

    private static readonly Random ourRandom = new Random();
    private const uint MaxAttempts = 16;

    /// <summary>
    /// Returns a handle value valid in the destination process, with the same access as the source
    /// and not inheritable. Null means the destination process exited and the duplication failed.
    /// </summary>
    public static unsafe IntPtr? DuplicateHandle([NotNull] Process srcProcess, IntPtr srcHandle, [NotNull] Process dstProcess)
    {
      if (srcProcess == null) throw new ArgumentNullException(nameof(srcProcess));
      if (dstProcess == null) throw new ArgumentNullException(nameof(dstProcess));

      void* dstHandle;
      var result = Kernel32Dll.DuplicateHandle(
        srcProcess.Handle.ToPointer(), srcHandle.ToPointer(), dstProcess.Handle.ToPointer(), &dstHandle,
        0, 0, Constants.DUPLICATE.DUPLICATE_SAME_ACCESS);

      if (result == 0)
      {
        // Created before HasExited is read, so it captures the error code of the failed call
        // before later calls can overwrite it.
        var exception = new Win32Exception();
        if (dstProcess.HasExited) return null;
        throw new InvalidOperationException("Can't duplicate handle", exception);
      }
      return new IntPtr(dstHandle);
    }

    public static unsafe void SetDeleteOnClose(SafeFileHandle handle, bool deleteFile)
    {
      // Does nothing off Windows. On Windows, true marks the file for deletion once every handle
      // to it is closed, and false clears that mark.
      if (!PlatformUtil.IsRunningUnderWindows) return;

      var info = new FILE_DISPOSITION_INFORMATION { DeleteFile = deleteFile };
      uint result =
        Kernel32Dll.SetFileInformationByHandle(handle.DangerousGetHandle().ToPointer(), Constants.FILE_INFO_BY_HANDLE_CLASS.FileDispositionInfo,
                                               &info, (uint)sizeof(FILE_DISPOSITION_INFORMATION));
      if (result == 0)
        throw new IOException("Can't set file disposition info", new Win32Exception());
    }

    [NotNull]
    private static unsafe string GenerateRandomString()
    {
      uint value;
      // System.Random is not thread-safe, so concurrent callers share it only under this lock.
      lock (ourRandom)
        value = (uint)(ourRandom.NextDouble() * 2176782335.0);
      var name = stackalloc char[6];
      var i = 6;
      // Fills the six characters from the end with base-36 digits of value; e.g. value 37 gives
      // "000011".
      while (i-- > 0)
      {
        name[i] = "0123456789abcdefghijklmnopqrstuvwxyz"[(int)(value % 36)];
        value /= 36;
      }
      return new string(name, 0, 6);
    }

    public static string GenerateFilename(int processId)
    {
      // The process id is printed as unsigned; e.g. process 1234 with random part "000011" gives
      // "jb.1234.000011.mms".
      return string.Format("jb.{0}.{1}.mms", (uint)processId, GenerateRandomString());
    }

    #endregion
  }
}
