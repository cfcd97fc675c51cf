/*
 * Typed 64-bit id for a module instance, wrapping one long with value equality, an explicit 8-byte
 * layout and a nested marshaller that stores it as a single long. The == and != operators compare
 * only that long.
 */
using JetBrains.Serialization;
using JetBrains.Util.PersistentMap;
using System;
using System.Runtime.InteropServices;

namespace DPA.Plugin.Model.Id {
  [StructLayout(LayoutKind.Explicit, Size = Size)]
  public readonly struct ModuleInstanceId : IEquatable<ModuleInstanceId>, IId {
    [FieldOffset(0)]
    private readonly long myValue;

    public ModuleInstanceId(long value) {
      myValue = value;
    }

    public bool Equals(ModuleInstanceId other) {
      return myValue == other.myValue;
    }

    public override bool Equals(object obj) {
      return obj is ModuleInstanceId id && Equals(id);
    }

    public override int GetHashCode() {
      return myValue.GetHashCode();
    }

    /// <summary>
    /// Compares with the -1 sentinel; a default struct holds 0 and is not empty.
    /// </summary>
    public bool IsEmpty => myValue==Empty.myValue;
    public static readonly ModuleInstanceId Empty = new ModuleInstanceId(-1L);

    public static bool operator ==(ModuleInstanceId left, ModuleInstanceId right) {
      return left.Equals(right);
    }

    public static bool operator !=(ModuleInstanceId left, ModuleInstanceId right) {
      return !left.Equals(right);
    }

    /// <summary>
    /// Round-trips the id through the long marshaller, so a value read back equals the one written.
    /// </summary>
    private class ModuleInstanceIdUnsafeMarshaller : IUnsafeMarshaller<ModuleInstanceId> {
      public void Marshal(UnsafeWriter writer, ModuleInstanceId value) {
        UnsafeMarshallers.LongMarshaller.Marshal(writer, value.myValue);
      }

      public ModuleInstanceId Unmarshal(UnsafeReader reader) {
        return new ModuleInstanceId(UnsafeMarshallers.LongMarshaller.Unmarshal(reader));
      }
    }

    public override string ToString() => myValue.ToString();

    /// <summary>
    /// Must stay 8, the size of the one long field, since StructLayout uses it.
    /// </summary>
    public const int Size = 8;

    public static IUnsafeMarshaller<ModuleInstanceId> UnsafeMarshaller = new ModuleInstanceIdUnsafeMarshaller();
  }
}
