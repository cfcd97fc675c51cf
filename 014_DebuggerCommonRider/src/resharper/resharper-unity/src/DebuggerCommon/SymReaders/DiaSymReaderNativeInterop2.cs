/*
 * A P/Invoke variant of the symbol reader factory. Here the runtime loader resolves the DLL from
 * the listed search paths rather than from an explicit path. The 32-bit or 64-bit import is chosen
 * at call time from the pointer size. Any failure is wrapped in
 * DiaSymReaderNativeInteropInitializationException, the exception type the other implementation
 * also uses.
 */
using System;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Diagnostics;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace Debugger.Common.SymReaders
{
  public class DiaSymReaderNativeInterop2 : IDiaSymReaderNativeInterop
  {
    /// <summary>
    /// The search paths limit where the loader looks for the DLL, namely the application directory,
    /// the safe system directories and the assembly's directory.
    /// </summary>
    [DllImport("Microsoft.DiaSymReader.Native.x86.dll", EntryPoint = "CreateSymReader")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.ApplicationDirectory
                                 | DllImportSearchPath.SafeDirectories
                                 | DllImportSearchPath.AssemblyDirectory)]
    private static extern void CreateSymReader32(ref Guid id,
                                                 [MarshalAs(UnmanagedType.IUnknown)] out object symReader);

    [DllImport("Microsoft.DiaSymReader.Native.amd64.dll", EntryPoint = "CreateSymReader")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.ApplicationDirectory
                                 | DllImportSearchPath.SafeDirectories
                                 | DllImportSearchPath.AssemblyDirectory)]
    private static extern void CreateSymReader64(ref Guid id,
                                                 [MarshalAs(UnmanagedType.IUnknown)] out object symReader);

    /// <summary>
    /// The logger category is DiaSymReaderNativeInterop, not this type.
    /// </summary>
    private readonly ILogger myLogger = Logger.GetLogger<DiaSymReaderNativeInterop>();

    public object CreateSymReader(ref Guid id)
    {
      try
      {
        if (IntPtr.Size == 4)
        {
          myLogger.Trace("Call extern method CreateSymReader32");
          CreateSymReader32(ref id, out var symReader);
          return symReader;
        }

        myLogger.Trace("Call extern method CreateSymReader64");
        CreateSymReader64(ref id, out var symReader64);
        return symReader64;
      }
      catch (Exception ex)
      {
        // A missing DLL, a missing entry point and a failing native call all become the same
        // exception type, so callers of either implementation handle one type.
        throw new DiaSymReaderNativeInteropInitializationException(
          $"Could not create DiaSymReader",
          ex);
      }
    }
  }
  
  public class DiaSymReaderNativeInteropInitializationException : Exception
  {
    public DiaSymReaderNativeInteropInitializationException(string message, Exception innerException)
      : base(message, innerException)
    {
    }
  }
}
