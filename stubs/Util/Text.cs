// Stand-in for the JetBrains.Util text helpers the parts call: text ranges, joining and hex text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace JetBrains.Util
{
  public readonly struct TextRange
  {
    public TextRange(int startOffset, int endOffset)
    {
      StartOffset = startOffset;
      EndOffset = endOffset;
    }

    public int StartOffset { get; }
    public int EndOffset { get; }
    public int Length => EndOffset - StartOffset;
  }

  public static partial class StringUtil
  {
    public static string Join(this IEnumerable<string> items, string separator) => string.Join(separator, items);
    public static string[] SplitByNewLine(this string text) => text.Split(new[] { "\r\n", "\n", "\r" }, System.StringSplitOptions.None);
    public static string ToHexString(this byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("X2")));

    /// <summary>The items as the appender writes them, between separators.</summary>
    public static string AggregateString<T>(this IEnumerable<T> items, string separator, Action<StringBuilder, T> appender)
    {
      var builder = new StringBuilder();
      foreach (var item in items)
      {
        if (builder.Length > 0) builder.Append(separator);
        appender(builder, item);
      }
      return builder.ToString();
    }
  }
}
