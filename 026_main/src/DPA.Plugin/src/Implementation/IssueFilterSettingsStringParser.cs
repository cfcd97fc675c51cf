/*
 * Converts an issue filter to and from one settings string of four semicolon-separated fields, so
 * the filter can be stored as text and rebuilt by TryParse.
 */
using JetBrains.Util;

namespace DPA.Plugin.Implementation
{
  public static class IssueFilterSettingsStringParser
  {
    public static bool TryParse(string settingsString, out IssueFilter filter)
    {
      filter = null;
      // If filter is defined it should contain 4 strings
      // Separated by semicolon ;
      if (settingsString.IsNullOrEmpty())
        return false;

      var split = settingsString.Split(';');

      // Split keeps empty parts, so ";;;" still gives four empty fields and parses, while a field
      // that itself contains ';' gives more than four parts and is rejected.
      if (split.Length != 4)
        return false;

      filter = new IssueFilter(split[0], split[1], split[2], split[3]);
      return true;
    }

    public static string ToSettingsString(this IssueFilter coverageFilter)
    {
      return coverageFilter.ProcessName + ";" +
             coverageFilter.ModuleName + ";" +
             coverageFilter.NamespaceAndType + ";" +
             coverageFilter.MethodName;
    }
  }
}
