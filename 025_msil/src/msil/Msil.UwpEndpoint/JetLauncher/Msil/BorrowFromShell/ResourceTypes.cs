namespace JetBrains.Launcher.Msil.BorrowFromShell
{
  /// <summary>
  ///   The predefined Win32 resource types (<c>MAKEINTRESOURCE</c> values).
  /// </summary>
  internal enum ResourceTypes : ushort
  {
    RT_ICON = 3,
    RT_RCDATA = 10
  }
}
