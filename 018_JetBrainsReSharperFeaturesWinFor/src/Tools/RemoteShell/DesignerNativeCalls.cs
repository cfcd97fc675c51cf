/*
 * Exposes one public static IntPtr key constant for the designer code.
 */
using System;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External
{
  // Virtual keys, Standard Set
  // https://msdn.microsoft.com/en-us/library/windows/desktop/dd375731(v=vs.85).aspx
  public static class DesignerNativeCalls
  {
    public static IntPtr VK_F4 = new IntPtr(0x73);
  }
}
