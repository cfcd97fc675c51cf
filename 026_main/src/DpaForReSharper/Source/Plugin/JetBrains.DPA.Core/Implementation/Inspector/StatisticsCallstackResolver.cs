/*
 * Maps a raw call stack to a node of the shared CallstackForest. Each stack is hashed over its raw
 * addresses. If CallstackHashMap already knows the hash, the frames are resolved and the existing
 * node is looked up. Otherwise the stack is resolved and added only when
 * StatisticsHashMap.CheckStatistics accepts the hash with this allocation amount. Null comes back
 * when no frame resolves or the lookup or add fails.
 */
using System;
using DPA.Plugin.EtwStreamingDal;
using DPA.Plugin.Interfaces;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Runtime;
using DPA.Plugin.Util;
using JetBrains.Annotations;

namespace DPA.Plugin.Implementation.Inspector
{
  public class StatisticsCallstackResolver : ICallstackResolver
  {
    private readonly IStackframeResolver myStackframeResolver;
    private readonly CallstackForest myCallstackForest;
    private readonly CallstackHashMap myCallstackHashMap;
    private readonly StatisticsHashMap myStatisticsHashMap;

    private RuntimeStackFrame[] myStackFrameArrayCache = new RuntimeStackFrame[0];

    public StatisticsCallstackResolver([NotNull] IStackframeResolver stackframeResolver,
                                            [NotNull] CallstackForest callstackForest,
                                                       long resolveTreeThreshold)
    {
      myStackframeResolver = stackframeResolver ?? throw new ArgumentNullException(nameof(stackframeResolver));
      myCallstackForest = callstackForest ?? throw new ArgumentNullException(nameof(callstackForest));

      myCallstackHashMap = new CallstackHashMap(myCallstackForest);
      myStatisticsHashMap = new StatisticsHashMap(resolveTreeThreshold);
    }

    public CallstackForest.NodeEntry? Resolve(CallStack callstack, long allocationAmount)
    {
      uint hash = CalculateStackTraceHash(callstack);
      if (myCallstackHashMap.ContainsHash(hash, out var hashIndex))
      {
        var stackTrace = GetStackTrace(callstack.Stack);
        if (stackTrace.Length == 0)
          return null;

        if (!myCallstackHashMap.TryGetTreeNodeIndex(hashIndex, hash, stackTrace, out var lastNodeOffset))
          return null;

        return myCallstackForest.GetEntry(lastNodeOffset);
      }
      else if (myStatisticsHashMap.CheckStatistics(hash, allocationAmount))
      {
        var stackTrace = GetStackTrace(callstack.Stack);
        if (stackTrace.Length == 0)
          return null;

        if (!myCallstackHashMap.TryAdd(hash, stackTrace, out int lastNodeOffset))
          return null;

        return myCallstackForest.GetEntry(lastNodeOffset);
      }
      // CheckStatistics did not accept this stack, so no node is returned.
      return default;
    }

    /// <summary>
    /// The hash depends on order: stack [5, 7] gives (0*37 ^ 5) = 5, then 5*37 ^ 7 = 185 ^ 7 = 190.
    /// </summary>
    private static uint CalculateStackTraceHash(CallStack callstack)
    {
      uint hash = 0;
      for (int i = 0; i < callstack.Stack.Length; i++)
        hash = (uint)((hash * 37) ^ callstack.Stack[i].GetHashCode());
      return hash;
    }

    /// <summary>
    /// Walks the addresses from last to first and drops those that do not resolve, so the result is
    /// in reverse order. The returned view shares a buffer that the next call overwrites, and the
    /// buffer only grows.
    /// </summary>
    private SubArray<RuntimeStackFrame> GetStackTrace(SubArray<ulong> callstack)
    {
      if (myStackFrameArrayCache.Length < callstack.Length)
        myStackFrameArrayCache = new RuntimeStackFrame[callstack.Length];

      int offset = callstack.Length;
      int length = 0;
      while (offset-- > 0)
      {
        var stackFrame = myStackframeResolver.Resolve(callstack[offset]);
        if (stackFrame != null)
          myStackFrameArrayCache[length++] = stackFrame;
      }

      return new SubArray<RuntimeStackFrame>(myStackFrameArrayCache, length);
    }
  }
}
