using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using JetBrains.Util;
// ReSharper disable IdentifierTypo
// ReSharper disable StringLiteralTypo
// ReSharper disable CommentTypo
// ReSharper disable InconsistentNaming
// ReSharper disable CheckNamespace
// ReSharper disable UnusedMember.Global

namespace JetBrains.Launcher.Msil.BorrowFromShell
{
  /// <summary>
  ///   Imports the positively required APIs using convenient C# object making.
  /// </summary>
  internal static class Kernel32Dll
  {
    /// <summary>
    ///   Determines the location of a resource with the specified type and name in the specified module.
    /// </summary>
    /// <param name="hModule">
    ///   Handle to the module whose portable executable file or an accompanying .mui file contains the
    ///   resource. If this parameter is NULL, the function searches the module used to create the current process
    /// </param>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe void* FindResourceW(void* hModule, char* lpName, char* lpType);

    /// <summary>
    /// Int results are Win32 BOOLs, where zero means failure. SetLastError lets a Win32Exception
    /// created right after the call read the error code.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int FlushConsoleInputBuffer(void* hConsoleInput);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int GetConsoleMode(void* hConsoleHandle, uint* lpMode);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe void* GetConsoleWindow();

    /// <summary>
    /// nSize and the result count characters. A truncated path returns a count that reaches the
    /// buffer size.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe uint GetModuleFileNameW(void* hModule, ushort* lpFilename, uint nSize);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe void* GetStdHandle(uint nStdHandle);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe void* LoadResource(void* hModule, void* hResInfo);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe void* LockResource(void* hResData);

    /// <summary>
    /// Peek leaves the events in the input queue, while Read removes them.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int PeekConsoleInputW(void* hConsoleInput, void* lpBuffer, uint nLength, uint* lpNumberOfEventsRead);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int ReadConsoleInputW(void* hConsoleInput, void* lpBuffer, uint nLength, uint* lpNumberOfEventsRead);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe uint SizeofResource(void* hModule, void* hResInfo);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe uint WaitForSingleObject(void* hHandle, uint dwMilliseconds);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int WriteConsoleW(
      void* hConsoleOutput, void* lpBuffer, uint nNumberOfCharsToWrite, uint* lpNumberOfCharsWritten, void* lpReserved);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int WriteFile(void* hFile, void* lpBuffer, uint nNumberOfBytesToWrite, uint* lpNumberOfBytesWritten, void* lpOverlapped);

    /// <summary>
    ///   C#-friendly methods that use the C#/CLR-specific types (vs. P/Invoke-ish) and abstract string marshalling.
    /// </summary>
    internal static class Helpers
    {
      /// <summary>
      /// The buffer starts at 256 characters and doubles each time: 256, 512, and so on up to 2^28.
      /// The loop gives up before 2^29.
      /// </summary>
      public static unsafe string GetModulePath(void* hModule)
      {
        for (var cwSize = 256; cwSize < (1 << 29); cwSize <<= 1)
        {
          var path = new ushort[cwSize];
          fixed (ushort* ppath = path)
          {
            var cwRes = Kernel32Dll.GetModuleFileNameW(hModule, ppath, (uint)path.Length);
            // Zero means the call itself failed, which is different from truncation. The
            // Win32Exception picks up that error.
            if (cwRes == 0)
              throw new InvalidOperationException("Could not get the file name of the module in the current process.",
                new Win32Exception());
            // Only a result at least two characters short of the buffer is accepted. A result of
            // size or size minus one may be a truncated path, so the buffer is doubled and the
            // call repeated.
            if (cwRes < path.Length - 1)
            {
              // Kernel32!GetModuleFileNameW silently truncates the returned path :|, so we must make sure it didn't before returning the result
              path[path.Length - 1] = 0;
              return new string((char*)ppath);
            }
          }
        }
        // Reached only when no buffer size below the limit holds the whole path.
        throw new OutOfMemoryException("The module file name appears to be too large.");
      }

      /// <summary>
      ///   Tries to unpack one resource from the resources in the native library, is exists.
      /// </summary>
      /// Used for diagnostic and other purposes
      /// <returns>Null, if the resource is not found.</returns>
      /// <exception cref="Win32InteropException">
      ///   If something is wrong with the resource, as distinct from no resource (which
      ///   is okay per se).
      /// </exception>
      public static unsafe UnmanagedMemoryStream TryGetWin32Resource(void* hModule, NativeResourceTypeAndName resid, string sDllNameForDiagnostics = null)
      {
        // A null module is labelled "<PROCESS>" and any other module by its handle in hex. The
        // label is used only in error messages.
        sDllNameForDiagnostics = sDllNameForDiagnostics ?? ((hModule == null) ? "<PROCESS>" : ((ulong)hModule).ToString("X"));

        void* hResInfo = null;
        // The type and name pointers are valid only inside the callback, while their strings are
        // pinned. So only the handle is carried out.
        resid.WithMakeIntResource((pResType, pResName) =>
        {
          hResInfo = Kernel32Dll.FindResourceW(hModule, pResName, pResType);
        });
        // A missing resource is not an error and gives null. Failures after the resource is found
        // throw instead.
        if (hResInfo == null)
          return null;

        var hResData = Kernel32Dll.LoadResource(hModule, hResInfo);
        if (hResData == null)
        {
          // The Win32Exception is created before any other call so it still captures the last
          // error of the failed call.
          var exLoadRes = new Win32Exception();
          throw new Win32InteropException(string.Format(
            "Could not load the unmanaged resource “{0}” in the module “{2}” by its resource info. {1}", resid,
            ExceptionRenderer.RenderException(exLoadRes, null).Message, sDllNameForDiagnostics), exLoadRes);
        }
        var pBytes = (byte*)Kernel32Dll.LockResource(hResData);
        if (pBytes == null)
        {
          var exLockRes = new Win32Exception();
          throw new Win32InteropException(string.Format(
            "Could not lock the unmanaged resource “{0}” in the module “{2}”. {1}", resid,
            ExceptionRenderer.RenderException(exLockRes, null).Message, sDllNameForDiagnostics), exLockRes);
        }
        // The size is cast to int, so a size above int.MaxValue comes out negative and is reported
        // as an error.
        var cbBytes = (int)Kernel32Dll.SizeofResource(hModule, hResInfo);
        if (cbBytes < 0)
        {
          var exSzRes = new Win32Exception();
          throw new Win32InteropException(string.Format(
            "Could not query the unmanaged resource “{0}” in the module “{2}” for its size. The resulting value is negative. {1}",
            resid, ExceptionRenderer.RenderException(exSzRes, null).Message, sDllNameForDiagnostics), exSzRes);
        }
        // The stream reads the resource in place, without copying, so it must not be used after
        // the module is unloaded.
        return new UnmanagedMemoryStream(pBytes, cbBytes, cbBytes, FileAccess.Read);
      }
    }
  }
}
