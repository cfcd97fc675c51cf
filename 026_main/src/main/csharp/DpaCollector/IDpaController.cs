/*
 * Creates collection sessions bound to a lifetime. A process session comes from a streaming file
 * handle. A CLR session targets a process id, and its streaming handle is given either as an
 * InterProcessHandle or as a raw handle value with the id of the process that owns it.
 */
using DPA.Plugin.Assembler;
using JetBrains.Annotations;
using JetBrains.Lifetimes;
using Microsoft.Win32.SafeHandles;

namespace DPA.Plugin.DpaCollector {
  public interface IDpaController {
    void CreateProcessSession(Lifetime lifetime, [NotNull] SafeFileHandle streamingFileHandle);
    void CreateClrSession(Lifetime lifetime, int targetPid, InterProcessHandle streamingFileHandle, bool withRundown);
    void CreateClrSession(Lifetime lifetime, int targetPid, int handleOwnerPid, int handle, bool withRundown);
  }
}
