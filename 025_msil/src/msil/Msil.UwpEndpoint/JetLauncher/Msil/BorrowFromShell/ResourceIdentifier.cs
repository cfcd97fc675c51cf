/*
 * Identifies a Win32 resource type or name either by a 16-bit integer or by a string, with value
 * equality, hashing and a display form. AssertValid enforces that exactly one of the two is set.
 */
using System;
using System.Globalization;
// ReSharper disable EqualExpressionComparison

namespace JetBrains.Launcher.Msil.BorrowFromShell
{
  /// <summary>
  ///   A lightweight value type, encapsulates either a string or an ushort identifier.
  /// </summary>
  [Serializable]
  internal struct IntOrStringResourceId : IEquatable<IntOrStringResourceId>
  {
    public ushort IntResource;
    public string StringResource;

    public IntOrStringResourceId(string stringResource)
      : this()
    {
      StringResource = stringResource;
    }

    public IntOrStringResourceId(ushort intResource)
      : this()
    {
      IntResource = intResource;
    }

    public IntOrStringResourceId(ResourceTypes rc)
      : this((ushort)rc)
    {
    }

    public IntOrStringResourceId AssertValid()
    {
      // Fails when both or neither are set: a null or empty string with IntResource 0, or a
      // non-empty string with a nonzero integer.
      if (string.IsNullOrEmpty(StringResource) == (IntResource == 0))
        throw new InvalidOperationException("Either string or int must be defined, but not both.");
      return this;
    }

    public override bool Equals(object obj) => obj != null && obj is IntOrStringResourceId && Equals((IntOrStringResourceId)obj);

    public bool Equals(IntOrStringResourceId other) => IntResource == other.IntResource && string.Equals(StringResource, other.StringResource);

    public override int GetHashCode() => (IntResource.GetHashCode() * 397) ^ (StringResource != null ? StringResource.GetHashCode() : 0);

    public static bool operator ==(IntOrStringResourceId left, IntOrStringResourceId right) => left.Equals(right);

    public static bool operator !=(IntOrStringResourceId left, IntOrStringResourceId right) => !left.Equals(right);

    /// <summary>
    /// Integer ids print as "#" plus the number, for example "#16"; string ids print as they are.
    /// </summary>
    public override string ToString() => string.IsNullOrEmpty(StringResource) ? ("#" + IntResource.ToString(CultureInfo.InvariantCulture)) : StringResource;
  }
}
