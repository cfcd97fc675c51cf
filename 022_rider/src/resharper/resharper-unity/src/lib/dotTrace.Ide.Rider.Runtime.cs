using System;
using JetBrains.Profiler.Host;

namespace JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local.Controller
{
  public partial class RiderDotTraceProcessesForAttach
  {
    /// <summary>The runtime of a process to attach to, from its `type/version` as the processes list gives it.</summary>
    private static void DecodeClrType(string[] runtimeTypeVersionPair, out RuntimeType type, out Version version)
    {
      if (runtimeTypeVersionPair.Length < 1 || !Enum.TryParse(runtimeTypeVersionPair[0], out type)) type = RuntimeType.Unknown;
      if (runtimeTypeVersionPair.Length < 2 || !Version.TryParse(runtimeTypeVersionPair[1], out version)) version = null;
    }
  }
}
