/*
 * Converts DateTime values to and from one fixed en-US UTC text form, with looser parsing as
 * fallbacks.
 */
using System;
using System.Globalization;


namespace JetBrains.Profiler.ProfilingSessions.Util
{
  public static class DateTimeUtil
  {
    /// <summary>
    /// The escaped separators stay literal whatever the culture, and tt gives a 12-hour clock with
    /// an AM/PM marker.
    /// </summary>
    private const string myFormat = @"M\/d\/yyyy h\:mm\:ss tt";
    private static readonly CultureInfo myCulture = CultureInfo.CreateSpecificCulture("en-US");

    public static string DateToString(this DateTime dateTime)
    {
      return dateTime.ToUniversalTime().ToString(myFormat, myCulture);
    }

    public static DateTime StringToDate(this string str)
    {
      const DateTimeStyles myStyle = DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal;
      // Tries the exact format, then en-US, then the current culture, each read as UTC, then a
      // plain parse. Unparseable or null input gives DateTime.MinValue.
      if (DateTime.TryParseExact(str, myFormat, myCulture, myStyle, out var time))
        return time;
      if (DateTime.TryParse(str, myCulture, myStyle, out time))
        return time;
      if (DateTime.TryParse(str, CultureInfo.CurrentCulture, myStyle, out time))
        return time;
      if (DateTime.TryParse(str, out time))
        return time;
      return DateTime.MinValue;
    }
  }
}
