// Stand-in for the platform's target framework ids (JetBrains.Util.Dotnet.TargetFrameworkIds): a framework parsed from
// its moniker (net48, netcoreapp3.1, net10.0, netstandard2.0) or from its ".NETCoreApp,Version=v3.1" form.
using System;
using System.Text.RegularExpressions;

namespace JetBrains.Util.Dotnet.TargetFrameworkIds
{
  public sealed class TargetFrameworkId : IEquatable<TargetFrameworkId>
  {
    private TargetFrameworkId(string uniqueString, string identifier, Version version)
    {
      UniqueString = uniqueString;
      Identifier = identifier;
      Version = version;
    }

    public string UniqueString { get; }
    /// <summary>.NETFramework, .NETCoreApp or .NETStandard.</summary>
    public string Identifier { get; }
    public Version Version { get; }
    public bool IsNetFramework => Identifier == ".NETFramework";
    public bool IsNetCoreApp => Identifier == ".NETCoreApp";
    public string PresentableString => (IsNetFramework ? ".NET Framework " : IsNetCoreApp ? Version.Major >= 5 ? ".NET " : ".NET Core " : ".NET Standard ") + Version;

    /// <summary>The framework's moniker, as `dotnet` takes it: net48, netcoreapp3.1, net8.0, netstandard2.0.</summary>
    public string TryGetShortIdentifier() => IsNetFramework ? "net" + Version.ToString().Replace(".", "")
      : (IsNetCoreApp ? Version.Major >= 5 ? "net" : "netcoreapp" : "netstandard") + Version.ToString(2);

    public static TargetFrameworkId Create(string uniqueString)
    {
      var full = Regex.Match(uniqueString, @"^(\.[A-Za-z]+),Version=v([\d.]+)");
      if (full.Success) return new TargetFrameworkId(uniqueString, full.Groups[1].Value, Version.Parse(full.Groups[2].Value));
      var moniker = Regex.Match(uniqueString, @"^(net|netcoreapp|netstandard)(\d[\d.]*)");
      if (!moniker.Success) throw new ArgumentException("Unknown target framework " + uniqueString);
      var digits = moniker.Groups[2].Value;
      var version = Version.Parse(digits.Contains(".") ? digits : string.Join(".", digits.ToCharArray()) + (digits.Length == 1 ? ".0" : ""));
      var identifier = moniker.Groups[1].Value == "netstandard" ? ".NETStandard"
        : moniker.Groups[1].Value == "netcoreapp" || version.Major >= 5 ? ".NETCoreApp" : ".NETFramework";
      return new TargetFrameworkId(identifier + ",Version=v" + version, identifier, version);
    }

    /// <summary>Of a referenced project's frameworks, the one a project of this framework uses: the same, else the latest
    /// of its kind not newer, else the latest .NET Standard; null when none fits.</summary>
    public TargetFrameworkId SelectTargetFrameworkIdToReference(System.Collections.Generic.IEnumerable<TargetFrameworkId> candidates)
    {
      var fitting = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(candidates, c =>
        c.Identifier == Identifier && c.Version <= Version || c.Identifier == ".NETStandard"));
      return System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.ThenByDescending(
        System.Linq.Enumerable.OrderBy(fitting, c => c.Identifier == Identifier ? 0 : 1), c => c.Version));
    }

    public bool Equals(TargetFrameworkId other) => other != null && UniqueString == other.UniqueString;
    public override bool Equals(object obj) => Equals(obj as TargetFrameworkId);
    public override int GetHashCode() => UniqueString.GetHashCode();
    public override string ToString() => UniqueString;
  }
}
