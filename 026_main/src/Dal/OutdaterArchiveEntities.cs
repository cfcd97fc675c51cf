/*
 * Plain value types for the outdater archive's records. A ModuleInstance names a module by its
 * MVID and a string id. A MethodInstance names a method by type and name string ids, reaches its
 * module through a ModuleInstanceId and carries its body hash. MethodBodyHash wraps a long and
 * brings its own marshaller. Being record structs, two values are equal when all their fields are.
 */
using System;
using DPA.Plugin.Model.Id;
using JetBrains.Serialization;
using JetBrains.Util.PersistentMap;

namespace DPA.Plugin.Dal
{
  // What OutdaterArchiveStorage persists: the modules and methods that actual issues are in, and the hashes of the method
  // bodies, by which an issue is outdated once its method changes.

  public readonly record struct ModuleInstance
  {
    public readonly Guid MVID;
    public readonly StringId NameId;

    public ModuleInstance(Guid mvid, StringId nameId)
    {
      MVID = mvid;
      NameId = nameId;
    }
  }

  public readonly record struct MethodInstance
  {
    public readonly StringId TypeId;
    public readonly StringId NameId;
    public readonly ModuleInstanceId ModuleInstanceId;
    public readonly MethodBodyHash MethodBodyHash;

    public MethodInstance(StringId typeId, StringId nameId, ModuleInstanceId moduleInstanceId, MethodBodyHash methodBodyHash)
    {
      TypeId = typeId;
      NameId = nameId;
      ModuleInstanceId = moduleInstanceId;
      MethodBodyHash = methodBodyHash;
    }
  }

  public readonly record struct MethodBodyHash
  {
    public readonly long Value;

    public MethodBodyHash(long value)
    {
      Value = value;
    }

    /// <summary>
    /// Prints all 16 hex digits, zero-padded: 255 gives 00000000000000FF and -1 gives
    /// FFFFFFFFFFFFFFFF.
    /// </summary>
    public override string ToString() => Value.ToString("X16");

    public static readonly IUnsafeMarshaller<MethodBodyHash> UnsafeMarshaller = new MethodBodyHashUnsafeMarshaller();

    private class MethodBodyHashUnsafeMarshaller : IUnsafeMarshaller<MethodBodyHash>
    {
      /// <summary>
      /// Writes only the long, so Unmarshal reads back exactly what Marshal wrote; the two must
      /// stay in step or stored hashes will read wrong.
      /// </summary>
      public void Marshal(UnsafeWriter writer, MethodBodyHash value) => UnsafeMarshallers.LongMarshaller.Marshal(writer, value.Value);

      public MethodBodyHash Unmarshal(UnsafeReader reader) => new MethodBodyHash(UnsafeMarshallers.LongMarshaller.Unmarshal(reader));
    }
  }
}
