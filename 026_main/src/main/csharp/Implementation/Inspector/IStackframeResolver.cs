/*
 * Maps an instruction pointer to a runtime stack frame.
 */
using DPA.Plugin.Model.Runtime;

namespace DPA.Plugin.Implementation.Inspector {
  public interface IStackframeResolver
  {
    RuntimeStackFrame Resolve(ulong instructionPointer);
  }
}
