/*
 * Loads the native DiaSymReader DLL that matches the process bitness from the folder of the
 * assembly containing SymReaderFactory, and imports its CreateSymReader export. The lifetime owns
 * the loaded DLL. A load failure does not escape the constructor. It is stored and rethrown from
 * each CreateSymReader call, so construction always succeeds and errors surface at first use.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Diagnostics;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Interop;
using JetBrains.Util.Logging;

namespace Debugger.Common.SymReaders
{
  public class DiaSymReaderNativeInterop : IDiaSymReaderNativeInterop
  {
    public FileSystemPath DiaSymReaderPath
    {
      get
      {
        var assemblyFolder = FileSystemPath.TryParse(typeof(SymReaderFactory).Assembly.Location).Directory;
        // A pointer size of 4 means a 32-bit process, which selects the x86 build. Any other size
        // selects the amd64 build.
        return IntPtr.Size == 4
          ? assemblyFolder / "Microsoft.DiaSymReader.Native.x86.dll"
          : assemblyFolder / "Microsoft.DiaSymReader.Native.amd64.dll";
      }
    }

    private readonly DiaSymReaderNativeInterop.CreateSymReaderDelegate myCreateSymReader;
    [CanBeNull] private readonly DiaSymReaderNativeInteropInitializationException myInitializationException;

    public delegate void CreateSymReaderDelegate(ref Guid id, [MarshalAs(UnmanagedType.IUnknown)] out object symReader);

    private readonly ILogger myLogger = Logger.GetLogger<DiaSymReaderNativeInterop>();

    public DiaSymReaderNativeInterop(Lifetime lifetime)
    {
      try
      {
        myLogger.Trace("Load Microsoft.DiaSymReader.Native dll started");

        var nativeDll = NativeDllsLoader.LoadDllExact(lifetime, DiaSymReaderPath);
        // Only logs, and the DLL's release is tied to the same lifetime through LoadDllExact.
        lifetime.OnTermination(() => { myLogger.Info("DiaSymReader native dll disposed"); });

        myCreateSymReader = nativeDll.ImportMethod<DiaSymReaderNativeInterop.CreateSymReaderDelegate>("CreateSymReader");
        myLogger.Info("Microsoft.DiaSymReader.Native dll loaded");
      }
      catch (Exception e)
      {
        // When this path runs, myCreateSymReader stays null, and myInitializationException is what
        // guards the later calls.
        var message = $"Could not load Microsoft.DiaSymReader.Native dll from path: {DiaSymReaderPath}";
        myLogger.Warn(e, message);
        myInitializationException = new DiaSymReaderNativeInteropInitializationException(message, e);
      }
    }

    public object CreateSymReader(ref Guid id)
    {
      // Every call throws the same stored exception instance.
      if (myInitializationException != null)
        throw myInitializationException;

      myCreateSymReader.Invoke(ref id, out var symReader);
      return symReader;
    }
  }
}
