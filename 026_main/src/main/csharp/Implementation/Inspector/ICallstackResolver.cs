/*
 * Resolves a call stack and its allocation amount to a forest node entry. The result is nullable.
 */
using DPA.Plugin.EtwStreamingDal;

namespace DPA.Plugin.Implementation.Inspector {
  public interface ICallstackResolver
  {
    CallstackForest.NodeEntry? Resolve(CallStack callstack, long allocationAmount);
  }
}
