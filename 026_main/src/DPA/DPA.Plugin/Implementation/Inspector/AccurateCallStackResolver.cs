/*
 * Maps a raw call stack of addresses to a node in the shared call-stack forest. Addresses are
 * resolved to frames root-first into a reused buffer, and a hash is built over the addresses that
 * resolved. The hash and frames then go to the CallstackHashMap, which either finds an equal
 * stored path or merges a new one into the forest. A stack with no resolvable frames, or one the
 * forest refuses, yields null.
 */
using System;
using DPA.Plugin.EtwStreamingDal;
using DPA.Plugin.Model.Runtime;
using DPA.Plugin.Util;
using JetBrains.Annotations;
using JetBrains.Util;

namespace DPA.Plugin.Implementation.Inspector
{
  public class AccurateCallStackResolver : ICallstackResolver
  {
    [NotNull] private readonly IStackframeResolver myStackframeResolver;
    [NotNull] private readonly CallstackForest myCallstackForest;
    [NotNull] private readonly CallstackHashMap myCallstackHashMap;

    /// <summary>
    /// Reused between calls and grown only when a longer stack arrives, so the SubArray that
    /// GetStacktrace returns views this buffer and is only meaningful until the next call.
    /// </summary>
    private RuntimeStackFrame[] myStackFrameArrayCache = new RuntimeStackFrame[0];

    public AccurateCallStackResolver(
      [NotNull] IStackframeResolver stackframeResolver,
      [NotNull] CallstackForest callstackForest
    )
    {
      myStackframeResolver = stackframeResolver ?? throw new ArgumentNullException(nameof(stackframeResolver));
      myCallstackForest = callstackForest ?? throw new ArgumentNullException(nameof(callstackForest));
      myCallstackHashMap = new CallstackHashMap(myCallstackForest);
    }

    public CallstackForest.NodeEntry? Resolve(CallStack callstack, long allocationAmount)
    {
      var stacktrace = GetStacktrace(callstack.Stack, out var stackTraceHash);
      // An empty frame sequence is rejected here, before any hash-map or forest work is done with
      // it.
      if (stacktrace.Length == 0) return null;
      if (!myCallstackHashMap.TryGetTreeNodeIndex(stackTraceHash, stacktrace, out var treeNodeIndex)) return null;
      return myCallstackForest.GetEntry(treeNodeIndex);
    }

    private SubArray<RuntimeStackFrame> GetStacktrace(SubArray<ulong> callstack, out uint stackTraceHash)
    {
      if (myStackFrameArrayCache.Length < callstack.Length)
      {
        myStackFrameArrayCache = new RuntimeStackFrame[callstack.Length];
      }

      stackTraceHash = 0;
      var index = callstack.Length;
      var realIdx = 0;
      // Walks from the last address to the first, so the buffer ends up with the outermost frame
      // at index 0, the order CallstackForest.Merge uses for its root.
      while (index-- > 0)
      {
        var stackframe = myStackframeResolver.Resolve(callstack[index]);
        if (stackframe != null)
        {
          // Only addresses whose frame resolved feed the hash. Example: kept addresses with hash
          // codes 5 and then 7 give (0*37^5)*37^7 = 185^7 = 190.
          stackTraceHash = (stackTraceHash * 37) ^ (uint)callstack[index].GetHashCode();
          myStackFrameArrayCache[realIdx++] = stackframe;
        }
      }

      return new SubArray<RuntimeStackFrame>(myStackFrameArrayCache, realIdx);
    }
  }
}
