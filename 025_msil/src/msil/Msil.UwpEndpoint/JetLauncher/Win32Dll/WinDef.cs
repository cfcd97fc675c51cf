/*
 * Win32 constants; INVALID_HANDLE_VALUE is the pointer value -1.
 */
namespace JetBrains.Launcher.Msil.BorrowFromShell
{
  internal static class WinDef
  {
    public static readonly unsafe void* INVALID_HANDLE_VALUE = (void*)(int)-1;

    public static readonly uint INFINITE = uint.MaxValue;

    public static readonly uint WAIT_OBJECT_0 = 0;

    public static readonly int FALSE = 0;
  }
}
