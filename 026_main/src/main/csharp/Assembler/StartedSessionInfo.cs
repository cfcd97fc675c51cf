/*
 * Result of starting a session: its id, an inter-process handle, and a detach event name that may
 * be null.
 */
using JetBrains.Annotations;
using DPA.Plugin.Model.Id;

namespace DPA.Plugin.Assembler {
  public struct StartedSessionInfo {
    public SessionId SessionId;
    public InterProcessHandle Handle;
    [CanBeNull]
    public string DetachEventName;
  }
}
