/*
 * Creates sessions bound to a lifetime. A process session comes from a non-null streaming file
 * handle. A CLR session for a process id is created asynchronously, with a bool result, a non-null
 * streaming handle and an optional executable path used for logging.
 */
using System.Threading.Tasks;
using DPA.Plugin.Assembler;
using JetBrains.Annotations;
using JetBrains.Lifetimes;
using Microsoft.Win32.SafeHandles;

namespace DPA.Plugin.Interfaces
{
  public interface IDpaSessionController
  {
    void CreateProcessSession(Lifetime lifetime, [NotNull] SafeFileHandle streamingFileHandle);
    Task<bool> CreateClrSessionForProcessAsync(Lifetime processLifetime, int processId,
      [NotNull] InterProcessHandle streamingHandle, bool withRundown,
      [CanBeNull] string processExePathForLogging = null);
  }
}
