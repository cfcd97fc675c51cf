// Stand-in for Rd identities (JetBrains.Rd): ids of the entities of a model, derived from names so that both sides of
// a wire compute the same ones, and ids made on one side only (calls) kept apart by the side's kind.
using System;
using System.Threading;
using JetBrains.Serialization;

namespace JetBrains.Rd
{
  public readonly struct RdId : IEquatable<RdId>
  {
    public static readonly RdId Nil = new RdId(0);
    public static readonly RdId Root = new RdId(1);

    public RdId(long value) { Value = value; }

    public long Value { get; }

    public RdId Mix(string tail)
    {
      unchecked
      {
        var hash = Value;
        foreach (var c in tail) hash = hash * 31 + c;
        return new RdId(hash);
      }
    }

    public RdId Mix(long tail) => new RdId(unchecked(Value * 31 + tail));

    public static RdId Read(UnsafeReader reader) => new RdId(reader.ReadLong());
    public void Write(UnsafeWriter writer) => writer.Write(Value);

    public bool Equals(RdId other) => Value == other.Value;
    public override bool Equals(object obj) => obj is RdId other && Equals(other);
    public override int GetHashCode() => Value.GetHashCode();
    public override string ToString() => Value.ToString();
  }

  public enum IdKind
  {
    Client,
    Server
  }

  public sealed class Identities
  {
    private long myLastId;

    /// <summary>A client makes odd ids, a server even ones.</summary>
    public Identities(IdKind kind) { myLastId = kind == IdKind.Client ? 1 : 2; }

    public RdId Next(RdId parent) => parent.Mix(Interlocked.Add(ref myLastId, 2));

    public RdId Mix(RdId parent, string name) => parent.Mix("." + name);
  }
}
