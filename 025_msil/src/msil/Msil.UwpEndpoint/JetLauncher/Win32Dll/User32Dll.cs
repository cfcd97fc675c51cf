/*
 * P/Invoke declarations for the user32 message box and window calls, together with their flag and
 * result values. SetLastError lets callers read the Win32 error through Marshal.GetLastWin32Error.
 */
using System.Runtime.InteropServices;

namespace JetBrains.Launcher.Msil.BorrowFromShell
{
  /// <summary>
  ///   Imports the required user32 APIs.
  /// </summary>
  internal static class User32Dll
  {
    /// <summary>
    /// Button and icon flags are combined with bitwise OR into MessageBoxW's uType, for example
    /// MB_YESNO | MB_ICONWARNING.
    /// </summary>
    public const uint MB_OK = 0x0;
    public const uint MB_OKCANCEL = 0x1;
    public const uint MB_YESNO = 0x4;
    public const uint MB_ICONSTOP = 0x10;
    public const uint MB_ICONWARNING = 0x30;
    public const uint MB_DEFBUTTON2 = 0x100;

    /// <summary>
    /// MessageBoxW returns one of these for the button pressed.
    /// </summary>
    public const int IDOK = 1;
    public const int IDYES = 6;

    /// <summary>
    /// Returns nonzero when the handle names an existing window.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int IsWindow(void* hWnd);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int MessageBoxW(void* hWnd, string lpText, string lpCaption, uint uType);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int PostMessageW(void* hWnd, uint Msg, System.IntPtr wParam, System.IntPtr lParam);
  }
}
