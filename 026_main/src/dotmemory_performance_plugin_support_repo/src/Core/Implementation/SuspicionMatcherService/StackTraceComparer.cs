/*
 * Compares stack traces frame by frame and hashes them from the four fields that equality checks:
 * IL offset, method name, namespace and type, and module name. Traces that compare equal therefore
 * share a hash. GetMatcherHash is static so issue keys can hash a trace without a comparer
 * instance.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using DPA.Plugin.Model;
using DPA.Plugin.Util;

namespace DPA.Plugin.Implementation.SuspicionMatcherService
{
  internal struct StackTraceComparer : IEqualityComparer<StackTrace>
  {
    public bool Equals(StackTrace l, StackTrace r)
    {
      // Two null traces are equal; a null trace never equals a non-null one.
      return (l == null && r == null) || (l != null && r != null && IsStackTraceEquals(l.StackFrames, r.StackFrames));
    }

    private static bool IsStackTraceEquals(StackFrame[] l, StackFrame[] r)
    {
      if (l.Length != r.Length)
        return false;

      // The lengths match at this point, so r[i] is in range. Any stops at the first frame that
      // differs.
      return !l.Where((t, i) => !IsStackFramesEquals(t, r[i])).Any();
    }

    private static bool IsStackFramesEquals([CanBeNull] StackFrame l, [CanBeNull] StackFrame r)
    {
      // Null frames are allowed and match only other null frames, which mirrors the zero hash they
      // receive below.
      if (l == null && r == null)
        return true;
      if (l == null || r == null)
        return false;
      if (l.IlOffset != r.IlOffset) return false;
      if (l.Method.NameParts.Name != r.Method.NameParts.Name)
        return false;
      if (l.Method.NameParts.NamespaceAndType != r.Method.NameParts.NamespaceAndType)
        return false;
      if (l.Method.Module.Name != r.Method.Module.Name)
        return false;
      return true;
    }

    public static int GetMatcherHash(StackTrace stacktrace)
    {
      // Seeds with the frame count and folds in each frame as current*397 xor the frame hash. For
      // example, no frames give 0, and one frame with hash h gives 397 ^ h. A null trace is not
      // handled here.
      return stacktrace.StackFrames.Aggregate(stacktrace.StackFrames.Length, (current, t) => (current*397) ^ GetStackframeHash(t));
    }

    public int GetHashCode(StackTrace stacktrace)
    {
      // Maps a null trace to 0, which GetMatcherHash alone does not handle.
      return stacktrace == null ? 0 : GetMatcherHash(stacktrace);
    }

    private static int GetStackframeHash([CanBeNull] StackFrame frame)
    {
      return frame == null
        ? 0
        : HashEx.AddHash(HashEx.AddHash(HashEx.AddHash(HashEx.ComputeStringHash(frame.Method.Module.Name), frame.IlOffset), HashEx.ComputeStringHash(frame.Method.NameParts.Name)),
                         HashEx.ComputeStringHash(frame.Method.NameParts.NamespaceAndType));
    }
  }
}
