// Stand-in for JetBrains.Interop.WinApi: the Windows API functions the parts call, imported from their DLLs.
using System.Runtime.InteropServices;
using System.Text;

namespace JetBrains.Interop.WinApi
{
  public enum ProcessorArchitecture : ushort
  {
    PROCESSOR_ARCHITECTURE_INTEL = 0,
    PROCESSOR_ARCHITECTURE_MSIL = 8,
    PROCESSOR_ARCHITECTURE_AMD64 = 9
  }

  public static unsafe class Kernel32Dll
  {
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern void* OpenProcess(uint dwDesiredAccess, int bInheritHandle, uint dwProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern int CloseHandle(void* hObject);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool IsWow64Process(void* hProcess, out bool wow64Process);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern void* CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode, void* lpSecurityAttributes,
      uint dwCreationDisposition, uint dwFlagsAndAttributes, void* hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern int DuplicateHandle(void* hSourceProcessHandle, void* hSourceHandle, void* hTargetProcessHandle, void** lpTargetHandle,
      uint dwDesiredAccess, int bInheritHandle, Constants.DUPLICATE dwOptions);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern uint SetFileInformationByHandle(void* hFile, Constants.FILE_INFO_BY_HANDLE_CLASS fileInformationClass,
      void* lpFileInformation, uint dwBufferSize);
  }

  public static class Constants
  {
    public const uint GenericRead = 0x80000000, GenericWrite = 0x40000000, Delete = 0x00010000;
    public const uint FileShareRead = 1, FileShareWrite = 2;
    public const uint CreateNew = 1;
    public const uint FileFlagDeleteOnClose = 0x04000000, FileAttributeTemporary = 0x100;

    public enum FileFlagsAndAttributes : uint { FILE_ATTRIBUTE_NORMAL = 0x80 }

    public enum DUPLICATE : uint { DUPLICATE_SAME_ACCESS = 2 }

    public enum FILE_INFO_BY_HANDLE_CLASS { FileDispositionInfo = 4 }
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct FILE_DISPOSITION_INFORMATION
  {
    public bool DeleteFile;
  }

  public static unsafe class Advapi32Dll
  {
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern int OpenProcessToken(void* processHandle, uint desiredAccess, void** tokenHandle);
  }

  public static unsafe class PsApiDll
  {
    [DllImport("psapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern uint GetModuleFileNameExW(void* hProcess, void* hModule, StringBuilder lpFilename, int nSize);
  }
}
