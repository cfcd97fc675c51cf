/*
 * Converts filters to and from the strings used as settings keys. A coverage filter is four masks
 * joined by ';' in the order module, version, class, function, and an attribute filter is just its
 * class mask. The enabled state is not part of the string, so parsed filters are always enabled.
 */
using JetBrains.velriRo.Workspace.Contract.Filtering;

namespace JetBrains.velriRo.Interactive.Core.FilterManagement.Model
{
  public static class CoverageFilterSettingsStringParser
  {
    public static bool TryParse(string settingsString, out CoverageFilter coverageFilter)
    {
      coverageFilter = null;

      if (string.IsNullOrWhiteSpace(settingsString))
      {
        return false;
      }

      // Example: "A;*;B.*;M" gives four tokens, producing module A, version *, class B.*, function
      // M. "A;B" gives two tokens and fails.
      var tokens = settingsString.Split(';');

      if (tokens.Length != 4)
      {
        return false;
      }

      // Enabled is fixed to true because the string carries no flag; callers that store these
      // strings keep the flag as the value.
      coverageFilter = new CoverageFilter(tokens[0], tokens[1], tokens[2], tokens[3], true);

      return true;
    }

    public static bool TryParse(string settingsString, out AttributeFilter attributeFilter)
    {
      attributeFilter = null;

      if (string.IsNullOrWhiteSpace(settingsString))
      {
        return false;
      }

      // Any non-blank string is accepted as a class mask, with no further checks.
      attributeFilter = new AttributeFilter(settingsString, true);

      return true;
    }

    /// <summary>
    /// The field order here must match the token order TryParse reads, or filters will not
    /// round-trip.
    /// </summary>
    public static string ToSettingsString(this CoverageFilter coverageFilter)
    {
      return coverageFilter.ModuleMask +
             ";" + coverageFilter.ModuleVersionMask +
             ";" + coverageFilter.ClassMask +
             ";" + coverageFilter.FunctionMask;
    }

    public static string ToSettingsString(this AttributeFilter attributeFilter)
    {
      return attributeFilter.ClassMask;
    }
  }
}
