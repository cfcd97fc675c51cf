namespace JetBrains.Launcher.Msil.BorrowFromShell
{
  /// <summary>
  ///   Which of the equal items a binary search hits.
  /// </summary>
  internal enum OfEqualItems
  {
    TakeAny,
    TakeFirst,
    TakeLast
  }
}
