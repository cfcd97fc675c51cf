/*
 * Typed 64-bit id for a method instance, kept as one long so it gets value equality, an 8-byte
 * layout and a marshaller that reads and writes it as a plain long. Empty is the sentinel -1; a
 * default-initialized value holds 0 and is therefore not Empty.
 */
using JetBrains.Serialization;
using JetBrains.Util.PersistentMap;
using System;
using System.Runtime.InteropServices;

namespace DPA.Plugin.Model.Id {
  [StructLayout(LayoutKind.Explicit, Size = Size)]
  public readonly struct MethodInstanceId : IEquatable<MethodInstanceId>, IId {
    [FieldOffset(0)]
    private readonly long myValue;
    public MethodInstanceId(long value) {
      myValue = value;
    }

    public bool Equals(MethodInstanceId other) {
      return myValue == other.myValue;
    }

    public override bool Equals(object obj) {
      return obj is MethodInstanceId id && Equals(id);
    }

    public override int GetHashCode() {
      return myValue.GetHashCode();
    }

    public static bool operator ==(MethodInstanceId left, MethodInstanceId right) {
      return left.Equals(right);
    }

    public static bool operator !=(MethodInstanceId left, MethodInstanceId right) {
      return !left.Equals(right);
    }

    public override string ToString() => myValue.ToString();


    /// <summary>
    /// Writes and reads exactly one long, so a value read back equals the one written; both halves
    /// must keep the same format.
    /// </summary>
    private class MethodInstanceIdUnsafeMarshaller: IUnsafeMarshaller<MethodInstanceId>{
      public void Marshal(UnsafeWriter writer, MethodInstanceId value) {
        UnsafeMarshallers.LongMarshaller.Marshal(writer, value.myValue);
      }

      public MethodInstanceId Unmarshal(UnsafeReader reader) {
        return new MethodInstanceId(UnsafeMarshallers.LongMarshaller.Unmarshal(reader));
      }
    }

    public const int Size = 8;

    /// <summary>
    /// Sentinel -1 marks the absence of an id; IsEmpty compares against it.
    /// </summary>
    public static readonly MethodInstanceId Empty = new MethodInstanceId(-1L);

    public bool IsEmpty => myValue == Empty.myValue;

    public static IUnsafeMarshaller<MethodInstanceId> UnsafeMarshaller = new MethodInstanceIdUnsafeMarshaller();
  }
}
