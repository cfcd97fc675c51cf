// Stand-in for the DPA collector's EventPipe controller: it watches a .NET process through an EventPipe session
// (Microsoft.Diagnostics.NETCore.Client, Microsoft.Diagnostics.Tracing.TraceEvent) and writes what the runtime reports
// into the memory-mapped streaming file that the backend owns, in the stream format that DPA's readers read
// (DPA.Plugin.EtwStreamingDal): module and method loads with their code ranges and IL maps, and the allocation ticks
// with their call stacks. The rundown (what was loaded before the session began) is what a short rundown session
// reports. Process starts and stops, which EventPipe does not give, are read from /proc (Linux only).
extern alias TraceEventLibrary;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using DPA.Plugin.Assembler;
using DPA.Plugin.EtwStreamingDal;
using DPA.Plugin.Implementation.Etw.ChunkedRingBufferStreamingSection;
using DPA.Plugin.Implementation.Etw.Sections;
using JetBrains.Common.MemoryMappedStorage;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Microsoft.Diagnostics.NETCore.Client;
using TraceEventLibrary::Microsoft.Diagnostics.Tracing;
using TraceEventLibrary::Microsoft.Diagnostics.Tracing.Etlx;
using TraceEventLibrary::Microsoft.Diagnostics.Tracing.Parsers;
using TraceEventLibrary::Microsoft.Diagnostics.Tracing.Parsers.Clr;
using Microsoft.Win32.SafeHandles;

namespace DPA.Plugin.DpaCollector.EventPipe
{
  public class DpaEventPipeController : IDpaController
  {
    private static readonly ILogger ourLogger = Logger.GetLogger<DpaEventPipeController>();
    private static readonly TimeSpan ourConnectTimeout = TimeSpan.FromSeconds(10);
    // GC (allocation ticks), Loader (modules), Jit (methods), JittedMethodILToNativeMap
    private const long RuntimeKeywords = 0x1 | 0x8 | 0x10 | 0x20000;

    private readonly Lifetime myLifetime;

    public DpaEventPipeController(Lifetime lifetime) { myLifetime = lifetime; }

    public void CreateProcessSession(Lifetime lifetime, SafeFileHandle streamingFileHandle)
    {
      var (writing, stop) = Start(lifetime, streamingFileHandle, false, out var global);
      var section = new RingWriter(writing.Lifetime, global, SectionType.Process, stop.Token);
      var thread = new Thread(() => PollProcesses(section, stop.Token)) {IsBackground = true, Name = "DPA processes"};
      thread.Start();
      Stop(lifetime, writing, stop, thread, null);
    }

    public void CreateClrSession(Lifetime lifetime, int targetPid, InterProcessHandle streamingFileHandle, bool withRundown) =>
      CreateClrSession(lifetime, targetPid, streamingFileHandle.OwnerPid, streamingFileHandle.Handle, withRundown);

    public void CreateClrSession(Lifetime lifetime, int targetPid, int handleOwnerPid, int handle, bool withRundown)
    {
      var ownHandle = handleOwnerPid == Environment.ProcessId;
      var fileHandle = ownHandle
        ? new SafeFileHandle((IntPtr) handle, false)
        : File.OpenHandle($"/proc/{handleOwnerPid}/fd/{handle}", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
      var (writing, stop) = Start(lifetime, fileHandle, !ownHandle, out var global);
      RingWriter rundown = null;
      LifetimeDefinition end = null;
      try
      {
        var metadata = new RingWriter(writing.Lifetime, global, SectionType.RuntimeMetadata, stop.Token);
        var data = new RingWriter(writing.Lifetime, global, SectionType.RuntimeData, stop.Token);
        rundown = new RingWriter(writing.Lifetime, global, SectionType.Rundown, stop.Token);

        var client = new DiagnosticsClient(targetPid);
        var session = Connect(() => client.StartEventPipeSession(new[]
          {new EventPipeProvider("Microsoft-Windows-DotNETRuntime", EventLevel.Verbose, RuntimeKeywords)}, false));
        global.WriteHeader(BitConverter.GetBytes((uint) targetPid).Concat(new[] {(byte) (withRundown ? 1 : 0)}).ToArray());

        var thread = new Thread(() => StreamRuntime(session, metadata, data)) {IsBackground = true, Name = $"DPA EventPipe {targetPid}"};
        thread.Start();
        end = Stop(lifetime, writing, stop, thread, session);
        if (withRundown) WriteRundown(client, rundown);
        ourLogger.Catch(() =>
        {
          try
          {
            client.ResumeRuntime();
          }
          catch (ServerErrorException)
          {
            // the runtime was not waiting at its start
          }
        });
        ourLogger.Verbose("EventPipe session on {0} started, rundown: {1}", targetPid, withRundown);
      }
      catch
      {
        // the backend reads the rundown before the rest: it learns there that the stream ends
        rundown?.Write(EventType.Finished, long.MaxValue, _ => { });
        if (end != null) end.Terminate(); // the writing thread ends before the file is unmapped
        else
        {
          stop.Cancel();
          writing.Terminate();
        }
        throw;
      }
    }

    /// <summary>The global section of the streaming file, mapped until the writing ends.</summary>
    private (LifetimeDefinition, CancellationTokenSource) Start(Lifetime lifetime, SafeFileHandle handle, bool ownsHandle, out IMemoryMappedSection global)
    {
      lifetime.ThrowIfNotAlive();
      var writing = new LifetimeDefinition();
      if (ownsHandle) writing.Lifetime.OnTermination(handle);
      var sections = MemoryMappedStorageFactory.OpenReadWrite(writing.Lifetime, handle, 0).LoadSections(writing.Lifetime);
      if (!sections.MoveNext())
      {
        writing.Terminate();
        throw new IOException("The streaming file has no global section");
      }
      global = sections.Current.CreateSection(writing.Lifetime);
      return (writing, new CancellationTokenSource());
    }

    /// <summary>When the session's (or the controller's) lifetime ends: the writing stops, its thread ends, the file is unmapped.</summary>
    private LifetimeDefinition Stop(Lifetime lifetime, LifetimeDefinition writing, CancellationTokenSource stop, Thread thread, EventPipeSession session)
    {
      var end = Lifetime.Define(myLifetime);
      lifetime.OnTermination(end.Terminate);
      end.Lifetime.OnTermination(() =>
      {
        stop.Cancel();
        if (thread.IsAlive) ourLogger.CatchIgnore(() => session?.Stop());
        thread.Join();
        session?.Dispose();
        writing.Terminate();
      });
      return end;
    }

    /// <summary>Starts the session, waiting for the process's diagnostic port to appear.</summary>
    private static EventPipeSession Connect(Func<EventPipeSession> start)
    {
      var stopwatch = Stopwatch.StartNew();
      while (true)
      {
        try
        {
          return start();
        }
        catch (ServerNotAvailableException) when (stopwatch.Elapsed < ourConnectTimeout)
        {
          Thread.Sleep(20);
        }
      }
    }

    private static void StreamRuntime(EventPipeSession session, RingWriter metadata, RingWriter data)
    {
      ourLogger.Catch(() =>
      {
        var source = TraceLog.CreateFromEventPipeSession(session, TraceLog.EventPipeRundownConfiguration.None());
        source.Clr.LoaderModuleLoad += e => WriteModule(metadata, EventType.ModuleLoad, e);
        source.Clr.MethodLoadVerbose += e => WriteMethod(metadata, EventType.MethodLoad, e);
        source.Clr.MethodILToNativeMap += e => WriteOffsets(metadata, EventType.MethodOffsets, e);
        source.Clr.GCAllocationTick += e =>
        {
          var stack = new List<ulong>();
          for (var frame = source.TraceLog.GetCallStackForEvent(e); frame != null; frame = frame.Caller)
            stack.Add(frame.CodeAddress.Address);
          data.Write(e.PointerSize == 4 ? EventType.GcAllocations32 : EventType.GcAllocations64, e.TimeStamp.Ticks, writer =>
          {
            writer.Write(stack.Count);
            foreach (var address in stack)
              if (e.PointerSize == 4) writer.Write((uint) address);
              else writer.Write(address);
            writer.Write(e.TypeID);
            WriteString(writer, e.TypeName);
            writer.Write(e.AllocationAmount64);
            writer.Write((int) e.AllocationKind);
          });
        };
        source.Process();
      });
      metadata.Write(EventType.Finished, long.MaxValue, _ => { });
    }

    /// <summary>What the process had loaded: what a session that is stopped at once reports of it.</summary>
    private static void WriteRundown(DiagnosticsClient client, RingWriter rundown)
    {
      var modules = new List<ModuleLoadUnloadTraceData>();
      var methods = new List<TraceEvent>();
      var session = Connect(() => client.StartEventPipeSession(new EventPipeProvider("Microsoft-Windows-DotNETRuntime", EventLevel.Critical, 0)));
      using (var source = new EventPipeEventSource(session.EventStream))
      {
        var parser = new ClrRundownTraceEventParser(source);
        parser.LoaderModuleDCStop += e => modules.Add((ModuleLoadUnloadTraceData) e.Clone());
        parser.MethodDCStopVerbose += e => methods.Add(e.Clone());
        parser.MethodILToNativeMapDCStop += e => methods.Add(e.Clone());
        var reading = new Thread(() => source.Process()) {IsBackground = true};
        reading.Start();
        session.Stop();
        reading.Join();
      }
      session.Dispose();

      rundown.Write(EventType.InitRundown, 0, _ => { });
      foreach (var module in modules) WriteModule(rundown, EventType.ModuleLoadRundown, module);
      foreach (var method in methods)
        if (method is MethodLoadUnloadVerboseTraceData load) WriteMethod(rundown, EventType.MethodLoadRundown, load);
        else WriteOffsets(rundown, EventType.MethodOffsetsRundown, (MethodILToNativeMapTraceData) method);
      rundown.Write(EventType.CompleteRundown, 0, _ => { });
    }

    private static void WriteModule(RingWriter section, EventType type, ModuleLoadUnloadTraceData e) =>
      section.Write(type, e.TimeStamp.Ticks, writer =>
      {
        writer.Write((ulong) e.ModuleID);
        WriteString(writer, e.ModuleILPath);
        WriteString(writer, e.ManagedPdbBuildPath);
      });

    private static void WriteMethod(RingWriter section, EventType type, MethodLoadUnloadVerboseTraceData e) =>
      section.Write(type, e.TimeStamp.Ticks, writer =>
      {
        writer.Write((ulong) e.MethodID);
        writer.Write((ulong) e.ModuleID);
        writer.Write(e.MethodStartAddress);
        writer.Write((uint) e.MethodSize);
        writer.Write((uint) e.MethodToken);
        WriteString(writer, e.MethodNamespace);
        WriteString(writer, e.MethodName);
        WriteString(writer, e.MethodSignature);
      });

    private static void WriteOffsets(RingWriter section, EventType type, MethodILToNativeMapTraceData e) =>
      section.Write(type, e.TimeStamp.Ticks, writer =>
      {
        writer.Write((ulong) e.MethodID);
        writer.Write(e.CountOfMapEntries);
        for (var i = 0; i < e.CountOfMapEntries; i++) writer.Write(e.ILOffset(i));
        for (var i = 0; i < e.CountOfMapEntries; i++) writer.Write(e.NativeOffset(i));
      });

    private static void WriteString(BinaryWriter writer, string value)
    {
      value ??= "";
      writer.Write((uint) value.Length);
      writer.Write(Encoding.Unicode.GetBytes(value));
    }

    /// <summary>Reports the processes that start and stop, those there at first as started, from /proc.</summary>
    private static void PollProcesses(RingWriter section, CancellationToken stop)
    {
      var known = new HashSet<int>();
      while (!stop.IsCancellationRequested && Directory.Exists("/proc"))
      {
        var now = new HashSet<int>(Directory.EnumerateDirectories("/proc").Select(Path.GetFileName)
          .Select(name => int.TryParse(name, out var pid) ? pid : 0).Where(pid => pid > 0));
        foreach (var pid in now.Except(known))
          ourLogger.CatchIgnore(() =>
          {
            var stat = File.ReadAllText($"/proc/{pid}/stat");
            var parentPid = int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
            var image = new FileInfo($"/proc/{pid}/exe").LinkTarget ?? "";
            var startTime = Process.GetProcessById(pid).StartTime.ToUniversalTime();
            section.Write(EventType.ProcessStart, Stopwatch.GetTimestamp(), writer =>
            {
              writer.Write(pid);
              writer.Write(parentPid);
              writer.Write(startTime.ToFileTimeUtc());
              WriteString(writer, image);
            });
          });
        foreach (var pid in known.Except(now))
          section.Write(EventType.ProcessStop, Stopwatch.GetTimestamp(), writer => writer.Write(pid));
        known = now;
        stop.WaitHandle.WaitOne(100);
      }
    }
  }

  /// <summary>
  /// Writes events into a chunked ring buffer section: its blocks are used in turn (the index links each to the next),
  /// and an event is published, by moving the write offset of the header, once all of it is written. While the reader
  /// has not made room, the writer waits, until it is stopped.
  /// </summary>
  internal sealed class RingWriter
  {
    private const int BlockSize = 64 * 1024;
    private const int Blocks = 256;
    // where ChunkedRingBufferSectionHeader keeps the offsets in the header's data
    private const int ReadOffsetField = 0, WriteOffsetField = 8;

    private readonly IntPtr myData;
    private readonly IntPtr myHeader;
    private readonly CancellationToken myStop;
    private readonly MemoryStream myEvent = new MemoryStream();
    private readonly BinaryWriter myWriter;

    public RingWriter(Lifetime lifetime, IMemoryMappedSection parent, SectionType type, CancellationToken stop)
    {
      myStop = stop;
      myWriter = new BinaryWriter(myEvent, Encoding.Unicode);
      var section = parent.CreateSection(lifetime, (int) type, 0);
      var index = section.CreateSection(lifetime, (int) ChunkedRingBufferSectionType.Index, Blocks * sizeof(int)).LoadSectionData(lifetime);
      var indexView = index.MapView(lifetime, 0, index.Capacity).MappedPointer;
      for (var i = 0; i < Blocks; i++) Marshal.WriteInt32(indexView, i * sizeof(int), (i + 1) % Blocks);
      index.Length = index.Capacity;
      var data = section.CreateSection(lifetime, (int) ChunkedRingBufferSectionType.Data, (long) Blocks * BlockSize).LoadSectionData(lifetime);
      myData = data.MapView(lifetime, 0, data.Capacity).MappedPointer;
      new ChunkedRingBufferSectionHeader(lifetime, section, BlockSize);
      var header = section.LoadHeader(lifetime).DataPtr;
      myHeader = header + Marshal.ReadByte(header);
    }

    public void Write(EventType type, long timestamp, Action<BinaryWriter> writeFields)
    {
      myEvent.SetLength(0);
      myWriter.Write((int) type);
      myWriter.Write(timestamp);
      writeFields(myWriter);
      myWriter.Flush();

      var bytes = myEvent.GetBuffer();
      var count = (int) myEvent.Length;
      var writeOffset = Volatile.Read(ref Offset(WriteOffsetField));
      while (writeOffset + count - Volatile.Read(ref Offset(ReadOffsetField)) > (long) Blocks * BlockSize)
        if (myStop.WaitHandle.WaitOne(1)) return;

      for (var written = 0; written < count;)
      {
        var position = writeOffset + written;
        var inBlock = (int) (position % BlockSize);
        var chunk = Math.Min(count - written, BlockSize - inBlock);
        Marshal.Copy(bytes, written, myData + (int) (position / BlockSize % Blocks * BlockSize + inBlock), chunk);
        written += chunk;
      }
      Volatile.Write(ref Offset(WriteOffsetField), writeOffset + count);
    }

    private unsafe ref long Offset(int field) => ref *(long*) (myHeader + field);
  }
}
