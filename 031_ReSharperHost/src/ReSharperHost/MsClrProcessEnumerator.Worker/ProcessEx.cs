/*
 * Reads the full path of a process's main module through GetModuleFileNameExW. It reuses one
 * StringBuilder per thread so that repeated calls during an enumeration do not allocate a new
 * buffer each time.
 */
using System;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Interop.WinApi;

namespace JetBrains.ReSharperAutomationTools.ReSharperHost.MsClrProcessEnumerator.Worker
{
  internal static class ProcessEx
  {
    /// <summary>
    /// ThreadStatic gives each thread its own lazily created builder, so concurrent callers never
    /// share the buffer.
    /// </summary>
    [ThreadStatic]
    private static StringBuilder ourBuilder;
    private const int ModuleNameMaxLength = 1000; // 260 is docs-suggested length. The rest is for just in case.

    private static StringBuilder GetBuilder()
    {
      return ourBuilder ?? (ourBuilder = new StringBuilder(ModuleNameMaxLength));
    }
    
    
    [CanBeNull]
    public static unsafe string TryGetMainModuleName(void* processHandle)
    {
      var stringBuilder = GetBuilder();
      PsApiDll.GetModuleFileNameExW(processHandle, null, stringBuilder, ModuleNameMaxLength);
      var result = stringBuilder.ToString();
      // The builder is cleared after its text is copied out, so the next call on this thread
      // starts empty.
      stringBuilder.Clear();
      return result;
    }
  }
}
