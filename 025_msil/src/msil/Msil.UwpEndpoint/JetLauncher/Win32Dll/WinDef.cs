namespace JetBrains.Launcher.Msil.BorrowFromShell
{
  internal static class WinDef
  {
    public static readonly unsafe void* INVALID_HANDLE_VALUE = (void*)(int)-1;

    public static readonly uint INFINITE = uint.MaxValue;
  }
}
