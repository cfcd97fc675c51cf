// Stand-in for the JetBrains.Util text helpers the parts call: text ranges, joining, hex text and platform-independent
// string hashes.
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
    public bool IsEmpty => Length == 0;
    public bool IsValid => StartOffset >= 0 && EndOffset >= StartOffset;
    public static readonly TextRange InvalidRange = new TextRange(-1, -1);
    public bool ContainedIn(TextRange other) => other.StartOffset <= StartOffset && EndOffset <= other.EndOffset;
    public override string ToString() => "(" + StartOffset + ", " + EndOffset + ")";

    public void Deconstruct(out int startOffset, out int endOffset)
    {
      startOffset = StartOffset;
      endOffset = EndOffset;
    }

    public TextRange Shift(int offset) => new TextRange(StartOffset + offset, EndOffset + offset);
    public TextRange ExtendRight(int length) => new TextRange(StartOffset, EndOffset + length);
    public bool Contains(ref TextRange range) => StartOffset <= range.StartOffset && range.EndOffset <= EndOffset;
  }

  public static class StringUtil
  {
    public static bool IsNullOrWhitespace(this string s) => string.IsNullOrWhiteSpace(s);
    public static bool IsNullOrEmpty(string s) => string.IsNullOrEmpty(s);

    /// <summary>The enum member of that name (its case ignored), or null.</summary>
    public static T? ToEnum<T>(this string s) where T : struct => Enum.TryParse(s, true, out T value) ? value : (T?) null;

    public static string AggregateString<T>(this IEnumerable<T> items, Action<StringBuilder, T> appender) => items.AggregateString("", appender);
    public static string AggregateString<T>(this IEnumerable<T> items, string separator) => string.Join(separator, items);

    /// <summary>The same on every platform and run (FNV-1a), of the invariant lower case unless case sensitive.</summary>
    public static int GetPlatformIndependentHashCode(this string s, bool caseSensitive)
    {
      unchecked
      {
        var hash = (int)2166136261;
        foreach (var c in caseSensitive ? s : s.ToLowerInvariant()) hash = (hash ^ c) * 16777619;
        return hash;
      }
    }

    public static string Join(this IEnumerable<string> items, string separator) => string.Join(separator, items);
    public static string Join(this IEnumerable<string> items) => string.Join(", ", items);
    /// <summary>"issue" for one, "issues" for another count.</summary>
    public static string ToPluralOrSingular(this string noun, int count) => count == 1 ? noun : noun + "s";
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

namespace JetBrains.Util.Extension
{
  public static class StringEx
  {
    public static string FormatEx(this string format, params object[] args) => string.Format(format, args);
  }
}

namespace JetBrains.Util.Special
{
  public static class ObjectEx
  {
    /// <summary>The value, after the action has been done with it.</summary>
    public static T With<T>(this T value, Action<T> action)
    {
      action(value);
      return value;
    }
  }
}
