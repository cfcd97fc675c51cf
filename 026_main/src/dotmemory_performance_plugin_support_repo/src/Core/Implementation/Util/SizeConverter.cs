/*
 * Converts between byte counts and readable sizes using 1024-based units.
 */
using System;
using System.Text.RegularExpressions;

using JetBrains.Annotations;

namespace DPA.Plugin.Implementation.Util
{
  public static class SizeConverter
  {
    [NotNull]
    public static string ConvertToMB(long value)
    {
      if (value < 1024)
      {
        return value.ToString() + " B";
      }
      // Formats with one decimal in the current culture; e.g. 1572864 gives "1.5 MB", while 1536
      // gives "0.0 MB".
      return (value / 1024.0 / 1024.0).ToString("N1") + " MB";
    }

    public static long? TryParseBytes(string input)
    {
      // Units are case-sensitive and the space is optional: "5 KB" gives 5120, while "5kb" gives
      // null.
      var regex = new Regex(@"^(\d+)\s*(B|KB|MB|GB|TB)$");
      var match = regex.Match(input);
      if (match.Groups.Count != 3)
        return null;

      // Digit strings beyond the range of long fail to parse and give null.
      if (!long.TryParse(match.Groups[1].Value, out var number))
        return null;

      switch (match.Groups[2].Value)
      {
        case "B":
          return number;
        case "KB":
          return number * 1024;
        case "MB":
          return number * 1024 * 1024;
        case "GB":
          return number * 1024 * 1024 * 1024;
        case "TB":
          return number * 1024L * 1024 * 1024 * 1024;
      }

      return null;
    }

    public static int BytesToMBCeiling(this long bytes)
    {
      // Rounds any partial megabyte up: 0 gives 0, 1 byte gives 1, and 1048577 gives 2.
      return (int)Math.Ceiling(bytes / 1024.0 / 1024.0);
    }

    public static long MBToBytes(this int megabytes)
    {
      // The long literal makes the multiplication 64-bit, so 4096 gives 4294967296 without int
      // overflow.
      return megabytes * 1024L * 1024;
    }
  }
}
