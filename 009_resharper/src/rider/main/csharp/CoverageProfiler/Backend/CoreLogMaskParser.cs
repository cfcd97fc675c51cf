/*
 * Folds CoreLogMask names, matched ignoring case, into one mask by ORing each onto None, so no
 * names give None and an unknown name makes Enum.Parse throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Profiler.Windows.Options;

namespace JetBrains.velriRo.RiderPlugin.Backend.ProfilerLauncher
{
  internal static class CoreLogMaskParser
  {
    private static readonly Type ourEnumType = typeof(CoreLogMask);

    public static CoreLogMask Parse(IEnumerable<string> values) =>
      values
        .Aggregate(CoreLogMask.None,
          (current, value) => current | (CoreLogMask) Enum.Parse(ourEnumType, value, true));
  }
}
