/*
 * Identifies one version of a method by module GUID, metadata token and version number. The
 * struct's equality and hashing delegate to a shared comparer instance, so the struct and explicit
 * comparer users always agree when an ActiveMethod keys a dictionary or set.
 */
using System.Collections.Generic;
using JetBrains.Util;

namespace Debugger.Common.EnC;

public struct ActiveMethod : System.IEquatable<ActiveMethod>
{
  public class EqualityComparer : IEqualityComparer<ActiveMethod>
  {
    public static readonly EqualityComparer Instance = new EqualityComparer();

    public bool Equals(ActiveMethod x, ActiveMethod y)
    {
      return x.ModuleId.Equals(y.ModuleId) && x.Token == y.Token && x.Version == y.Version;
    }

    public int GetHashCode(ActiveMethod obj)
    {
      unchecked
      {
        var hashCode = obj.ModuleId.GetHashCode();
        // Mixes each field in with the multiply-by-397-then-XOR pattern; unchecked lets the
        // multiplication wrap on overflow instead of throwing.
        hashCode = (hashCode * 397) ^ obj.Token;
        hashCode = (hashCode * 397) ^ obj.Version;
        return hashCode;
      }
    }
  }

  public ActiveMethod(System.Guid moduleId, uint token, uint version)
  {
    ModuleId = moduleId;
    // In the default unchecked context this cast keeps the bit pattern, so a token or version
    // above int.MaxValue is stored as a negative int; equality and hashing still compare the same
    // bits.
    Token = (int) token;
    Version = (int) version;
  }

  public bool Equals(Debugger.Common.EnC.ActiveMethod other)
  {
    return EqualityComparer.Instance.Equals(this, other);
  }

  public override bool Equals(object obj)
  {
    if (ReferenceEquals(null, obj)) return false;
    return obj is ActiveMethod method && Equals(method);
  }

  public override int GetHashCode()
  {
    return EqualityComparer.Instance.GetHashCode(this);
  }

  public override string ToString()
  {
    return $"{nameof(ModuleId)}={ModuleId}, {nameof(Token)}={Token}, {nameof(Version)}={Version}";
  }

  public System.Guid ModuleId { get; }
  public int Token { get; }
  public int Version { get; }
}
