using System;

namespace JetBrains.Launcher.Msil.BorrowFromShell
{
  /// <summary>
  ///   Encapsulate the Win32 errors that occur in interops, where interpreting exception message is unclear.
  /// </summary>
  internal class Win32InteropException : ApplicationException
  {
    /// <summary>
    /// Callers pass the Win32Exception as the inner exception so its error code stays available.
    /// </summary>
    public Win32InteropException(string message, Exception innerException)
      : base(message, innerException)
    {
    }

    public Win32InteropException(string message)
      : base(message)
    {
    }
  }
}
