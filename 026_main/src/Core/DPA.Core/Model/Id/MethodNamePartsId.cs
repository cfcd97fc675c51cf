/*
 * Typed 64-bit id for a MethodNameParts record: one long at offset 0, compared and hashed by that
 * long and serialized by a nested marshaller as a single long. Empty uses -1, so 0, the default,
 * counts as non-empty.
 */
using JetBrains.Serialization;
using JetBrains.Util.PersistentMap;
using System;
using System.Runtime.InteropServices;

namespace DPA.Plugin.Model.Id {
  [StructLayout(LayoutKind.Explicit, Size = Size)]
  public readonly struct MethodNamePartsId : IEquatable<MethodNamePartsId>, IId{
    [FieldOffset(0)]
    private readonly long myValue;
    
    public MethodNamePartsId(long value) {
      myValue = value;
    }

    public bool Equals(MethodNamePartsId other) {
      return myValue == other.myValue;
    }

    public override bool Equals(object obj) {
      return obj is MethodNamePartsId id && Equals(id);
    }

    public override int GetHashCode() {
      return myValue.GetHashCode();
    }

    public static bool operator ==(MethodNamePartsId left, MethodNamePartsId right) {
      return left.Equals(right);
    }

    public static bool operator !=(MethodNamePartsId left, MethodNamePartsId right) {
      return !left.Equals(right);
    }

    public override string ToString() => myValue.ToString();

    /// <summary>
    /// Marshal and Unmarshal go through the long marshaller in both directions, so a written id
    /// reads back with the same value.
    /// </summary>
    private class MethodNamePartsIdUnsafeMarshaller: IUnsafeMarshaller<MethodNamePartsId>{
      public void Marshal(UnsafeWriter writer, MethodNamePartsId value) {
        UnsafeMarshallers.LongMarshaller.Marshal(writer, value.myValue);
      }

      public MethodNamePartsId Unmarshal(UnsafeReader reader) {
        return new MethodNamePartsId(UnsafeMarshallers.LongMarshaller.Unmarshal(reader));
      }
    }


    /// <summary>
    /// Matches the single long field, 8 bytes.
    /// </summary>
    public const int Size = 8;

    /// <summary>
    /// Objects built without an id, such as those from the shorter MethodNameParts constructor,
    /// carry this -1 id.
    /// </summary>
    public static readonly MethodNamePartsId Empty = new MethodNamePartsId(-1L);
    public bool IsEmpty => myValue == Empty.myValue;

    public static IUnsafeMarshaller<MethodNamePartsId> UnsafeMarshaller= new MethodNamePartsIdUnsafeMarshaller();
  }
}
