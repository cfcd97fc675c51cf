/*
 * Turns PdbServerLogMask names into one combined flag value: each is parsed case-insensitively and
 * ORed in, starting from None, and an unrecognised name throws from Enum.Parse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Profiler.Windows.Options;

namespace JetBrains.velriRo.RiderPlugin.Backend.ProfilerLauncher
{
  internal static class PdbServerLogMaskParser
  {
    private static readonly Type ourEnumType = typeof(PdbServerLogMask);

    public static PdbServerLogMask Parse(IEnumerable<string> values) =>
      values
        .Aggregate(PdbServerLogMask.None,
                   (current, value) => current | (PdbServerLogMask) Enum.Parse(ourEnumType, value, true));
  }
}
