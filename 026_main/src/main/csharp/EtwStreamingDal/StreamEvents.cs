using System;
using DPA.Plugin.Implementation.Etw.ChunkedRingBufferStreamingSection;
using DPA.Plugin.Util;
using JetBrains.Annotations;
using JetBrains.Lifetimes;

namespace DPA.Plugin.EtwStreamingDal {
  // The events of the collector's stream, as the streaming readers read them from a section: each event is its type
  // (int) and timestamp (long), then its fields in the order below; strings are their UTF-16 length (uint) and chars.

  public readonly struct Event {
    public Event(IStreamSection section) {
      Type = (EventType) section.ReadInt32();
      Timestamp = section.ReadInt64();
    }

    public EventType Type { get; }
    public long Timestamp { get; }
  }

  /// <summary>The header of a session's stream: the process watched, and whether a rundown of what it had loaded comes first.</summary>
  public class SessionHeader {
    public SessionHeader(int processId, bool withRundown) {
      ProcessId = processId;
      WithRundown = withRundown;
    }

    public int ProcessId { get; }
    public bool WithRundown { get; }
  }

  public class ModuleLoad {
    public ModuleLoad(IStreamSection section) {
      Id = section.ReadUInt64();
      IlPath = section.ReadUtf16String();
      ManagedPdbBuildPath = section.ReadUtf16String();
    }

    public ulong Id { get; }
    [NotNull] public string IlPath { get; }
    [NotNull] public string ManagedPdbBuildPath { get; }
  }

  /// <summary>A method compiled to native code: where its code lies and what it is.</summary>
  public class MethodLoad {
    public MethodLoad(IStreamSection section) {
      Id = section.ReadUInt64();
      ModuleId = section.ReadUInt64();
      StartAddress = section.ReadUInt64();
      Size = section.ReadUInt32();
      Token = section.ReadUInt32();
      NamespaceAndType = section.ReadUtf16String();
      Name = section.ReadUtf16String();
      Signature = section.ReadUtf16String();
    }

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
    public MethodOffsets(IStreamSection section) {
      MethodId = section.ReadUInt64();
      var count = section.ReadInt32();
      IlOffsets = new int[count];
      NativeOffsets = new int[count];
      for (var i = 0; i < count; i++) IlOffsets[i] = section.ReadInt32();
      for (var i = 0; i < count; i++) NativeOffsets[i] = section.ReadInt32();
    }

    public ulong MethodId { get; }
    public int[] IlOffsets { get; }
    public int[] NativeOffsets { get; }
  }

  /// <summary>The instruction pointers of a call stack, innermost first, read into a reused array.</summary>
  public readonly struct CallStack {
    private CallStack(SubArray<ulong> stack) { Stack = stack; }

    public SubArray<ulong> Stack { get; }

    public static CallStack Read32(IStreamSection section, ref ulong[] cache) {
      var count = Prepare(section, ref cache);
      for (var i = 0; i < count; i++) cache[i] = section.ReadUInt32();
      return new CallStack(new SubArray<ulong>(cache, count));
    }

    public static CallStack Read64(IStreamSection section, ref ulong[] cache) {
      var count = Prepare(section, ref cache);
      for (var i = 0; i < count; i++) cache[i] = section.ReadUInt64();
      return new CallStack(new SubArray<ulong>(cache, count));
    }

    private static int Prepare(IStreamSection section, ref ulong[] cache) {
      var count = section.ReadInt32();
      if (cache.Length < count) cache = new ulong[count];
      return count;
    }
  }

  /// <summary>An allocation sampled by the runtime: the type allocated and the amount allocated since the last sample.</summary>
  public class AllocationTick {
    public const int SohAllocationKind = 0;
    public const int LohAllocationKind = 1;

    public AllocationTick(StreamChunkedRingBufferSection section, ref byte[] bytesCache, ref char[] charsCache) {
      TypeID = section.ReadUInt64();
      TypeName = section.ReadUtf16String(ref bytesCache, ref charsCache);
      AllocationAmount = section.ReadInt64();
      AllocationKind = section.ReadInt32();
    }

    public ulong TypeID { get; }
    public string TypeName { get; }
    public long AllocationAmount { get; }
    public int AllocationKind { get; }
  }

  public class CompoundAllocationTick {
    public CompoundAllocationTick(CallStack callStack, AllocationTick allocationTick) {
      CallStack = callStack;
      AllocationTick = allocationTick;
    }

    public CallStack CallStack { get; }
    public AllocationTick AllocationTick { get; }
  }

  public class ProcessStart {
    public ProcessStart(IStreamSection section) {
      ProcessId = section.ReadInt32();
      ParentProcessId = section.ReadInt32();
      CreationTime = DateTime.FromFileTimeUtc(section.ReadInt64());
      ImageName = section.ReadUtf16String();
    }

    public int ProcessId { get; }
    public int ParentProcessId { get; }
    public DateTime CreationTime { get; }
    [NotNull] public string ImageName { get; }
  }

  public class ProcessStop {
    public ProcessStop(IStreamSection section) { ProcessId = section.ReadInt32(); }

    public int ProcessId { get; }
  }

  /// <summary>A process of the tree of watched processes; its lifetime ends when it stops.</summary>
  public class MonitoringProcessInfo {
    public MonitoringProcessInfo(int processId, DateTime creationTime, Lifetime lifetime, string imageName) {
      ProcessId = processId;
      CreationTime = creationTime;
      Lifetime = lifetime;
      ImageName = imageName;
    }

    public int ProcessId { get; }
    public DateTime CreationTime { get; set; }
    public Lifetime Lifetime { get; }
    public string ImageName { get; set; }

    public override string ToString() => $"{ProcessId} ({ImageName})";
  }
}
