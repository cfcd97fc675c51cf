namespace JetBrains.Launcher.Msil.BorrowFromShell
{
  /// <summary>
  ///   A small class that allows you to get the default domain.
  /// </summary>
  public static class CorRuntimeHosts
  {
    ///<summary>The runtime host for the current process.</summary>
    public static ICorRuntimeHost Current => (ICorRuntimeHost)new CorRuntimeHost();
  }
}
