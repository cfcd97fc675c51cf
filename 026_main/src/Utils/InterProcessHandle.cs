/*
 * Pairs a file handle's raw numeric value with the id of the process that owns it.
 */
using System.Diagnostics;

using Microsoft.Win32.SafeHandles;

namespace DPA.Plugin.Assembler
{
  public struct InterProcessHandle
  {
    public int Handle;
    public int OwnerPid;
    
    public static InterProcessHandle CreateForCurrentProcess(SafeFileHandle handle)
    {
      // DangerousGetHandle adds no reference, so the value is valid only while the handle stays
      // open.
      return new InterProcessHandle
      {
        Handle = handle.DangerousGetHandle().ToInt32(),
        OwnerPid = Process.GetCurrentProcess().Id
      };
    }
  }
}
