// Stand-in for the debugger engine's ICorDebug interop (JetBrains.Debugger.CorApi): the CLR versions loaded in a
// process come from the CLR hosting and debugging COM API of Windows, which the engine wraps and which is not here.
using System;
using System.Collections.Generic;

namespace JetBrains.Debugger.CorApi.ComInterop
{
  public static unsafe class CorDebugFactory
  {
    public static List<string> GetProcessLoadedRuntimeVersions(uint pid, out bool inaccessible) =>
      throw new NotSupportedException($"The debugger engine that lists the runtimes loaded in process {pid} is not here");

    public static IEnumerable<string> GetProcessLoadedRuntimeVersions(void* processHandle, uint pid) =>
      GetProcessLoadedRuntimeVersions(pid, out _);
  }
}
