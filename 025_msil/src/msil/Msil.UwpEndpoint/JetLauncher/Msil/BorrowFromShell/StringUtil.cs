/*
 * String helpers for counting and testing characters, shortening long text for display, quoting,
 * zero-padding numbers and generating pronounceable random names.
 */
using System;
using System.Text;

namespace JetBrains.Launcher.Msil.BorrowFromShell
{
  internal static class StringUtil
  {
    public static bool Contains(this string s, char value) => s.IndexOf(value) != -1;

    public static int Count(this string s, char ch)
    {
      if (s == null)
        return 0;
      var n = 0;
      foreach (var c in s)
      {
        if (c == ch)
          ++n;
      }
      return n;
    }

    public static string DropMiddleIfLong(this string text, int nMaxLen)
    {
      if (text == null)
        throw new ArgumentNullException("text");
      if (nMaxLen < 0)
        throw new ArgumentOutOfRangeException("nMaxLen", nMaxLen, "Length must be nonnegative.");
      if (text.Length <= nMaxLen)
        return text;
      if (nMaxLen == 0)
        return "";
      if (nMaxLen < 3)
        return text.Substring(0, nMaxLen);
      // From nMaxLen 32 upward, the marker shows how many characters were dropped, and its width
      // is estimated from nMaxLen's own digits. For example, with 100 chars and nMaxLen 50, the
      // marker "…«50»…" is 6 long, so 22 chars stay on each side and the middle reads "…«56»…".
      Func<int, string> midtext = n => nMaxLen < 32 ? "…«»…" : nMaxLen < 128 ? string.Format("…«{0}»…", n) : string.Format("…«{0}-MORE-CHARS»…", n);
      var neachside = (nMaxLen - midtext(nMaxLen).Length) / 2;
      return text.Substring(0, neachside) + midtext(text.Length - neachside - neachside) + text.Substring(text.Length - neachside);
    }

    public static string GenerateRandomName() => GenerateRandomName(7);
    public static string GenerateRandomName(int length) => GenerateRandomName(length, ourRandom);

    public static string GenerateRandomName(int length, Random rand)
    {
      if (rand == null)
        throw new ArgumentNullException("rand");
      if (length <= 0)
        throw new ArgumentOutOfRangeException("length", length, "The length must be positive.");

      var sb = new StringBuilder();
      for (var nCurPos = 0; nCurPos < length; nCurPos++)
      {
        // Even positions take a consonant and odd ones a vowel, with the first letter uppercased,
        // so a length of 7 alternates consonant and vowel, starting and ending with a consonant.
        const string A = "bcdfghjklmnpqrstvwxz";
        const string E = "aeiouy";
        var s = nCurPos % 2 != 0 ? E : A;
        var ch = s[rand.Next(s.Length)];
        if (nCurPos == 0)
          ch = char.ToUpperInvariant(ch);
        sb.Append(ch);
      }
      return sb.ToString();
    }

    public static bool IsEmpty(this string s) => string.IsNullOrEmpty(s);

    public static bool IsNullOrWhitespace(this string s)
    {
      if (s == null)
        return true;
      if (s.Length == 0)
        return true;
      for (var k = s.Length - 1; k >= 0; k--)
      {
        if (!char.IsWhiteSpace(s[k]))
          return false;
      }
      return true;
    }

    public static string QuoteIfNeeded(this string s)
    {
      if (s == null)
        return "<NULL>";
      // The string is returned unchanged when it is non-empty with no space, or already wrapped in
      // “ ”; otherwise it is wrapped, so an empty string becomes “”.
      return s.Length != 0 && !s.Contains(' ') || s.Length > 0 && s[0] == '“' && s[s.Length - 1] == '”' ? s : ("“" + s + "”");
    }

    public static string ToStringWithLeading(this int value, int maxvalue)
    {
      if (value >= maxvalue)
        return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
      // Pads to the digit count of maxvalue: value 7 with maxvalue 100 gives floor(log10 100)+1 =
      // 3 digits, so the result is "007".
      var fmt = string.Format("D{0}", (int)Math.Floor(Math.Log(maxvalue, 10)) + 1);
      return value.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);
    }

    private static readonly Random ourRandom = new Random();
  }
}
