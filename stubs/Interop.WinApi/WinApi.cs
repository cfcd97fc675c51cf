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
