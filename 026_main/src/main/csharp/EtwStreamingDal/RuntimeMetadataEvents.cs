using JetBrains.Annotations;

namespace DPA.Plugin.EtwStreamingDal {
  // The events of the collector's stream, as far as the runtime's methods go; the streaming reader creates them.

  public class SessionHeader {
  }

  public class ModuleLoad {
  }

  /// <summary>A method compiled to native code: where its code lies and what it is.</summary>
  public class MethodLoad {
    public ulong Id { get; }
    public ulong ModuleId { get; }
    public ulong StartAddress { get; }
    public uint Size { get; }
    /// <summary>the method's metadata token</summary>
    public uint Token { get; }
    [CanBeNull] public string NamespaceAndType { get; }
    [CanBeNull] public string Name { get; }
    [CanBeNull] public string Signature { get; }
  }

  /// <summary>The IL offsets of a method's native offsets, pairwise.</summary>
  public class MethodOffsets {
    public ulong MethodId { get; }
    public int[] IlOffsets { get; }
    public int[] NativeOffsets { get; }
  }

  public class CompoundAllocationTick {
  }
}
