namespace JetBrains.Launcher.Msil.BorrowFromShell
{
  internal static class WinBase
  {
    /// <summary>
    /// Unsigned forms of -10 and -11, as GetStdHandle takes them.
    /// </summary>
    public static readonly uint STD_INPUT_HANDLE = unchecked((uint)-10);

    public static readonly uint STD_OUTPUT_HANDLE = unchecked((uint)-11);
  }
}
