// Stand-in for JetBrains.Util platform helpers: the OS, paths (symlinks resolved by the OS) and native libraries.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using JetBrains.Lifetimes;
using Microsoft.Win32.SafeHandles;

namespace JetBrains.Util
{
  public static class PlatformUtil
  {
    public static bool IsRunningUnderWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    public enum Platform { Unknown, Windows, MacOsX, Linux }

    public static Platform RuntimePlatform =>
      IsRunningUnderWindows ? Platform.Windows :
      RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? Platform.MacOsX :
      RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? Platform.Linux : Platform.Unknown;
  }

  /// <summary>The company's folders of the current user.</summary>
  public static class CompanySpecificFolderLocations
  {
    public static FileSystemPath LocalAppdata =>
      FileSystemPath.Parse(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create)) / "JetBrains";

    public static FileSystemPath TempFolder => FileSystemPath.Parse(Path.GetTempPath()) / "JetBrains";
  }

  public static class AssemblyEx
  {
    public static FileSystemPath GetPath(this System.Reflection.Assembly assembly) => FileSystemPath.Parse(assembly.Location);
  }

  public static class TimeSpanEx
  {
    public static TimeSpan Second(this int seconds) => TimeSpan.FromSeconds(seconds);
  }

  public static class Lazy
  {
    public static Lazy<T> Of<T>(T value) => new Lazy<T>(() => value);

    /// <param name="isThreadSafe">whether the value is made once when threads ask for it at the same time</param>
    public static Lazy<T> Of<T>(Func<T> create, bool isThreadSafe) => new Lazy<T>(create, isThreadSafe);
  }

  public static class FileSystemPathEx
  {
    public static bool IsNullOrEmpty(this FileSystemPath path) => path == null || path.IsEmpty;
    public static bool IsValidAndExistFile(this FileSystemPath path) => !path.IsNullOrEmpty() && path.IsValidOnCurrentOS && path.ExistsFile;
    public static bool IsValidAndExistDirectory(this FileSystemPath path) => !path.IsNullOrEmpty() && path.IsValidOnCurrentOS && path.ExistsDirectory;
    public static FileSystemPath Combine(Environment.SpecialFolder folder, string relativePath) => FileSystemPath.Parse(Environment.GetFolderPath(folder)).Combine(relativePath);
    public static void Delete(FileSystemPath path) => path.Delete();
  }

  public sealed class FileSystemPathFullNameComparer : IEqualityComparer<FileSystemPath>
  {
    public static readonly FileSystemPathFullNameComparer Instance = new FileSystemPathFullNameComparer();

    public bool Equals(FileSystemPath x, FileSystemPath y) => x?.FullPath == y?.FullPath;
    public int GetHashCode(FileSystemPath path) => path.FullPath.GetHashCode();
  }

  public static class FileSystemUtil
  {
    public static FileSystemPath GetCurrentDirectory() => FileSystemPath.Parse(System.IO.Directory.GetCurrentDirectory());

    /// <summary>The path with every symbolic link in it resolved.</summary>
    public static FileSystemPath GetFinalPathName(FileSystemPath path)
    {
      if (!PlatformUtil.IsRunningUnderWindows)
      {
        var resolved = realpath(path.FullPath, IntPtr.Zero);
        if (resolved == IntPtr.Zero) throw new FileNotFoundException("Cannot resolve the path", path.FullPath);
        try { return FileSystemPath.Parse(Marshal.PtrToStringAnsi(resolved)); }
        finally { free(resolved); }
      }
      using (var handle = CreateFile(path.FullPath, 0, FileShare.ReadWrite | FileShare.Delete, IntPtr.Zero, FileMode.Open, 0x02000000, IntPtr.Zero))
      {
        if (handle.IsInvalid) throw new Win32Exception();
        var buffer = new StringBuilder(1024);
        if (GetFinalPathNameByHandle(handle, buffer, (uint)buffer.Capacity, 0) == 0) throw new Win32Exception();
        return FileSystemPath.Parse(buffer.ToString().Replace(@"\\?\", ""));
      }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern IntPtr realpath(string path, IntPtr resolved);

    [DllImport("libc")]
    private static extern void free(IntPtr pointer);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, FileShare share, IntPtr security, FileMode mode, uint flags, IntPtr template);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandle(SafeFileHandle handle, StringBuilder path, uint size, uint flags);
  }
}

namespace JetBrains.Util.Interop
{
  /// <summary>A native library loaded from an exact path, freed with its lifetime.</summary>
  public sealed class NativeDll
  {
    private readonly IntPtr myHandle;

    internal NativeDll(IntPtr handle) { myHandle = handle; }

    public T ImportMethod<T>(string name) where T : Delegate
    {
      var address = PlatformUtil.IsRunningUnderWindows ? NativeDllsLoader.GetProcAddress(myHandle, name) : NativeDllsLoader.dlsym(myHandle, name);
      if (address == IntPtr.Zero) throw new EntryPointNotFoundException(name);
      return Marshal.GetDelegateForFunctionPointer<T>(address);
    }
  }

  public static class NativeDllsLoader
  {
    public static NativeDll LoadDllExact(Lifetime lifetime, FileSystemPath path)
    {
      if (!path.ExistsFile) throw new FileNotFoundException("No native library", path.FullPath);
      var windows = PlatformUtil.IsRunningUnderWindows;
      var handle = windows ? LoadLibrary(path.FullPath) : dlopen(path.FullPath, 2);
      if (handle == IntPtr.Zero) throw new DllNotFoundException(path.FullPath);
      lifetime.OnTermination(() => { if (windows) FreeLibrary(handle); else dlclose(handle); });
      return new NativeDll(handle);
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr LoadLibrary(string path);
    [DllImport("kernel32.dll")] private static extern bool FreeLibrary(IntPtr handle);
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi)] internal static extern IntPtr GetProcAddress(IntPtr handle, string name);
    [DllImport("libdl.so.2")] private static extern IntPtr dlopen(string path, int flags);
    [DllImport("libdl.so.2")] private static extern int dlclose(IntPtr handle);
    [DllImport("libdl.so.2")] internal static extern IntPtr dlsym(IntPtr handle, string name);
  }
}

namespace JetBrains.Util
{
  public static class JetFunc
  {
    public static readonly Func<bool> True = () => true;
  }

  public static class JetFunc<T>
  {
    public static readonly Func<T, bool> True = _ => true;
  }
}

namespace JetBrains.Util
{
  public static class CommandLineUtil
  {
    /// <summary>The argument in quotes when it holds a space or a quote (its quotes escaped).</summary>
    public static string QuoteIfNeeded(string argument) =>
      argument.IndexOfAny(new[] { ' ', '\t', '"' }) < 0 && argument.Length > 0 ? argument : "\"" + argument.Replace("\"", "\\\"") + "\"";
  }
}
