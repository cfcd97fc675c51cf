// Stand-in for the platform's typed integers (JetBrains.Util.dataStructures.TypedIntrinsics): an int that says what it
// counts (document lines, columns), so that different counts are not mixed up.
using System;

namespace JetBrains.Util.dataStructures.TypedIntrinsics
{
  public readonly struct Int32<T> : IComparable<Int32<T>>, IEquatable<Int32<T>>
  {
    private readonly int myValue;

    private Int32(int value) { myValue = value; }

    public static readonly Int32<T> O = new Int32<T>(0);

    public Int32<T> Minus1() => new Int32<T>(myValue - 1);
    public Int32<T> Plus1() => new Int32<T>(myValue + 1);

    public static explicit operator Int32<T>(int value) => new Int32<T>(value);
    public static explicit operator int(Int32<T> value) => value.myValue;
    public static Int32<T> operator ++(Int32<T> value) => value.Plus1();
    public static bool operator <(Int32<T> a, Int32<T> b) => a.myValue < b.myValue;
    public static bool operator >(Int32<T> a, Int32<T> b) => a.myValue > b.myValue;
    public static bool operator <=(Int32<T> a, Int32<T> b) => a.myValue <= b.myValue;
    public static bool operator >=(Int32<T> a, Int32<T> b) => a.myValue >= b.myValue;
    public static bool operator ==(Int32<T> a, Int32<T> b) => a.myValue == b.myValue;
    public static bool operator !=(Int32<T> a, Int32<T> b) => a.myValue != b.myValue;

    public int CompareTo(Int32<T> other) => myValue.CompareTo(other.myValue);
    public bool Equals(Int32<T> other) => myValue == other.myValue;
    public override bool Equals(object obj) => obj is Int32<T> other && Equals(other);
    public override int GetHashCode() => myValue;
    public override string ToString() => myValue.ToString();
  }
}
