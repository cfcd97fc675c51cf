// Stand-in for dotTrace's memory-mapped storage (JetBrains.Common.MemoryMappedStorage), over System.IO.MemoryMappedFiles:
// a file shared by the processes that hold its handle, holding a tree of typed sections, each with an optional header
// and an optional data block. Sections are appended as they are created (an enumerator sees those added after it
// started); a header is published once written. Compiled into Plugins (it maps files by their handles, .NET 6+).
//
// Layout, offsets from the storage's start: the root (magic, version, end of the space allocated, first section), then
// records of 64 bytes (type, next sibling, first child, header offset and size, data offset, capacity and length), and
// the header and data blocks. One process allocates at a time: the one that creates the storage, then the collector.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Threading;
using JetBrains.Common.Util.MemoryMappedStorage;
using JetBrains.Lifetimes;
using Microsoft.Win32.SafeHandles;

namespace JetBrains.Common.MemoryMappedStorage
{
  public interface IMemoryMappedHeader
  {
    IntPtr DataPtr { get; }
    int Size { get; }
  }

  public interface IReadonlyMemoryMappedView
  {
    IntPtr MappedPointer { get; }
    /// <summary>Where the view starts in the section's data.</summary>
    long Position { get; }
    long Size { get; }
  }

  public interface IReadonlyMemoryMappedSectionData
  {
    /// <summary>How much of the data is written.</summary>
    long Length { get; set; }
    long Capacity { get; }
    IReadonlyMemoryMappedView MapView(Lifetime lifetime, long offset, long size);
  }

  public interface IReadonlyMemoryMappedSection
  {
    int Type { get; }
    /// <summary>The section's header, or null while none is written.</summary>
    IMemoryMappedHeader LoadHeader(Lifetime lifetime);
    /// <summary>The section's data, or null if it has none.</summary>
    IReadonlyMemoryMappedSectionData LoadSectionData(Lifetime lifetime);
  }

  public interface ISectionsEnumerator
  {
    bool MoveNext();
    ISectionEntry Current { get; }
  }

  public interface ISectionEntry
  {
    int Type { get; }
    IMemoryMappedSection CreateSection(Lifetime lifetime);
  }

  public interface ISectionsContainer
  {
    /// <summary>Appends a section with a data block of the size (none if 0).</summary>
    IMemoryMappedSection CreateSection(Lifetime lifetime, int type, long dataSize);
    ISectionsEnumerator LoadSections(Lifetime lifetime);
  }

  public interface IMemoryMappedStorage : ISectionsContainer
  {
  }

  public interface IMemoryMappedSection : IReadonlyMemoryMappedSection, ISectionsContainer
  {
    /// <summary>Creates the header, published at once, to be written in place.</summary>
    IMemoryMappedHeader CreateHeader(Lifetime lifetime, int size);
    /// <summary>Writes the header and then publishes it.</summary>
    void WriteHeader(byte[] content);
  }

  public static class MemoryMappedStorageFactory
  {
    private const int Magic = 0x534D4D4A;

    public static IMemoryMappedStorage Create(Lifetime lifetime, SafeFileHandle handle, long offset)
    {
      var file = new MappedFile(handle, offset);
      file.Extend(Root.Size);
      var root = file.Map(lifetime, 0, Root.Size);
      Marshal.WriteInt32(root, 0, Magic);
      Marshal.WriteInt32(root, 4, 1);
      Marshal.WriteInt64(root, Root.End, Root.Size);
      return new Storage(file, lifetime);
    }

    public static IMemoryMappedStorage OpenReadWrite(Lifetime lifetime, SafeFileHandle handle, long offset)
    {
      var file = new MappedFile(handle, offset);
      if (RandomAccess.GetLength(handle) < offset + Root.Size || Marshal.ReadInt32(file.Map(lifetime, 0, Root.Size)) != Magic)
        throw new IOException("Not a memory-mapped storage");
      return new Storage(file, lifetime);
    }

    private static class Root
    {
      public const int End = 8;
      public const int FirstSection = 16;
      public const int Size = 24;
    }

    private sealed class Storage : IMemoryMappedStorage
    {
      private readonly MappedFile myFile;
      private readonly IntPtr myRoot;

      public Storage(MappedFile file, Lifetime lifetime)
      {
        myFile = file;
        myRoot = file.Map(lifetime, 0, Root.Size);
        file.EndPointer = myRoot + Root.End;
      }

      public IMemoryMappedSection CreateSection(Lifetime lifetime, int type, long dataSize) =>
        Section.Append(myFile, lifetime, myRoot + Root.FirstSection, type, dataSize);

      public ISectionsEnumerator LoadSections(Lifetime lifetime) => new SectionsEnumerator(myFile, lifetime, myRoot + Root.FirstSection);
    }
  }

  internal sealed class MappedFile
  {
    private static readonly object ourAllocationLock = new object();
    private readonly SafeFileHandle myHandle;
    private readonly long myOffset;

    public MappedFile(SafeFileHandle handle, long offset)
    {
      myHandle = handle;
      myOffset = offset;
    }

    /// <summary>Where the end of the space allocated is kept.</summary>
    public IntPtr EndPointer { get; set; }

    public void Extend(long end)
    {
      if (RandomAccess.GetLength(myHandle) < myOffset + end) RandomAccess.SetLength(myHandle, myOffset + end);
    }

    /// <summary>Allocates zeroed space, 8-byte aligned, and gives its offset.</summary>
    public long Allocate(long size)
    {
      lock (ourAllocationLock)
      {
        var start = Interlocked.Add(ref Long(EndPointer), (size + 7) & ~7L) - ((size + 7) & ~7L);
        Extend(start + size);
        return start;
      }
    }

    public IntPtr Map(Lifetime lifetime, long offset, long size)
    {
      var mapping = MemoryMappedFile.CreateFromFile(myHandle, null, 0, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, true);
      var view = mapping.CreateViewAccessor(myOffset + offset, size, MemoryMappedFileAccess.ReadWrite);
      unsafe
      {
        byte* pointer = null;
        view.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
        lifetime.OnTermination(() =>
        {
          view.SafeMemoryMappedViewHandle.ReleasePointer();
          view.Dispose();
          mapping.Dispose();
        });
        return (IntPtr) (pointer + view.PointerOffset);
      }
    }

    public static unsafe ref long Long(IntPtr pointer) => ref *(long*) pointer;
  }

  internal sealed class Section : IMemoryMappedSection
  {
    private const int NextField = 8, FirstChildField = 16, HeaderField = 24, HeaderSizeField = 32, DataField = 40, CapacityField = 48, LengthField = 56;
    public const int RecordSize = 64;

    private readonly MappedFile myFile;
    private readonly IntPtr myRecord;

    public Section(MappedFile file, IntPtr record)
    {
      myFile = file;
      myRecord = record;
    }

    public int Type => Marshal.ReadInt32(myRecord);

    /// <summary>Creates a section and links it at the end of the chain that starts at the link.</summary>
    public static IMemoryMappedSection Append(MappedFile file, Lifetime lifetime, IntPtr firstLink, int type, long dataSize)
    {
      var offset = file.Allocate(RecordSize);
      var record = file.Map(lifetime, offset, RecordSize);
      Marshal.WriteInt32(record, type);
      if (dataSize > 0)
      {
        MappedFile.Long(record + CapacityField) = dataSize;
        MappedFile.Long(record + DataField) = file.Allocate(dataSize);
      }

      using var walk = new LifetimeDefinition();
      for (var link = firstLink; Interlocked.CompareExchange(ref MappedFile.Long(link), offset, 0) != 0;)
        link = file.Map(walk.Lifetime, Volatile.Read(ref MappedFile.Long(link)), RecordSize) + NextField;
      return new Section(file, record);
    }

    public IMemoryMappedSection CreateSection(Lifetime lifetime, int type, long dataSize) => Append(myFile, lifetime, myRecord + FirstChildField, type, dataSize);

    public ISectionsEnumerator LoadSections(Lifetime lifetime) => new SectionsEnumerator(myFile, lifetime, myRecord + FirstChildField);

    public IMemoryMappedHeader CreateHeader(Lifetime lifetime, int size)
    {
      var offset = myFile.Allocate(size);
      MappedFile.Long(myRecord + HeaderSizeField) = size;
      Volatile.Write(ref MappedFile.Long(myRecord + HeaderField), offset);
      return new Header(myFile.Map(lifetime, offset, size), size);
    }

    public void WriteHeader(byte[] content)
    {
      var offset = myFile.Allocate(content.Length);
      using (var write = new LifetimeDefinition())
        Marshal.Copy(content, 0, myFile.Map(write.Lifetime, offset, content.Length), content.Length);
      MappedFile.Long(myRecord + HeaderSizeField) = content.Length;
      Volatile.Write(ref MappedFile.Long(myRecord + HeaderField), offset);
    }

    public IMemoryMappedHeader LoadHeader(Lifetime lifetime)
    {
      var offset = Volatile.Read(ref MappedFile.Long(myRecord + HeaderField));
      if (offset == 0) return null;
      var size = (int) MappedFile.Long(myRecord + HeaderSizeField);
      return new Header(myFile.Map(lifetime, offset, size), size);
    }

    public IReadonlyMemoryMappedSectionData LoadSectionData(Lifetime lifetime)
    {
      var offset = MappedFile.Long(myRecord + DataField);
      return offset == 0 ? null : new SectionData(myFile, myRecord, offset);
    }

    private sealed class Header : IMemoryMappedHeader
    {
      public Header(IntPtr dataPtr, int size)
      {
        DataPtr = dataPtr;
        Size = size;
      }

      public IntPtr DataPtr { get; }
      public int Size { get; }
    }

    private sealed class SectionData : IReadonlyMemoryMappedSectionData
    {
      private readonly MappedFile myFile;
      private readonly IntPtr myRecord;
      private readonly long myOffset;

      public SectionData(MappedFile file, IntPtr record, long offset)
      {
        myFile = file;
        myRecord = record;
        myOffset = offset;
      }

      public long Capacity => MappedFile.Long(myRecord + CapacityField);

      public long Length
      {
        get => Volatile.Read(ref MappedFile.Long(myRecord + LengthField));
        set => Volatile.Write(ref MappedFile.Long(myRecord + LengthField), value);
      }

      public IReadonlyMemoryMappedView MapView(Lifetime lifetime, long offset, long size)
      {
        size = Math.Min(size, Capacity - offset);
        return new View(myFile.Map(lifetime, myOffset + offset, size), offset, size);
      }
    }

    private sealed class View : IReadonlyMemoryMappedView
    {
      public View(IntPtr pointer, long position, long size)
      {
        MappedPointer = pointer;
        Position = position;
        Size = size;
      }

      public IntPtr MappedPointer { get; }
      public long Position { get; }
      public long Size { get; }
    }
  }

  /// <summary>Walks a chain of sections; at its end it stays there, and moves on when a section is appended.</summary>
  internal sealed class SectionsEnumerator : ISectionsEnumerator
  {
    private readonly MappedFile myFile;
    private readonly Lifetime myLifetime;
    private IntPtr myLink;

    public SectionsEnumerator(MappedFile file, Lifetime lifetime, IntPtr firstLink)
    {
      myFile = file;
      myLifetime = lifetime;
      myLink = firstLink;
    }

    public ISectionEntry Current { get; private set; }

    public bool MoveNext()
    {
      var offset = Volatile.Read(ref MappedFile.Long(myLink));
      if (offset == 0) return false;
      var record = myFile.Map(myLifetime, offset, Section.RecordSize);
      myLink = record + 8;
      Current = new Entry(myFile, offset, Marshal.ReadInt32(record));
      return true;
    }

    private sealed class Entry : ISectionEntry
    {
      private readonly MappedFile myFile;
      private readonly long myOffset;

      public Entry(MappedFile file, long offset, int type)
      {
        myFile = file;
        myOffset = offset;
        Type = type;
      }

      public int Type { get; }

      public IMemoryMappedSection CreateSection(Lifetime lifetime) => new Section(myFile, myFile.Map(lifetime, myOffset, Section.RecordSize));
    }
  }
}

namespace JetBrains.Common.Util.MemoryMappedStorage
{
  using JetBrains.Common.MemoryMappedStorage;

  /// <summary>Reads values laid out one after the other.</summary>
  public interface IBlittableContentReader
  {
    byte ReadByte();
    int ReadInt32();
    uint ReadUInt32();
  }

  internal sealed class PointerReader : IBlittableContentReader
  {
    private readonly IntPtr myPointer;
    private readonly long mySize;

    public PointerReader(IntPtr pointer, long size, long position = 0)
    {
      myPointer = pointer;
      mySize = size;
      Position = position;
    }

    public long Position { get; private set; }

    private IntPtr Take(int count)
    {
      if (Position + count > mySize) throw new EndOfStreamException();
      Position += count;
      return myPointer + (int) (Position - count);
    }

    public byte ReadByte() => Marshal.ReadByte(Take(1));
    public int ReadInt32() => Marshal.ReadInt32(Take(4));
    public uint ReadUInt32() => (uint) ReadInt32();
  }

  public static class SectionHeaderEx
  {
    /// <summary>What the reader reads of the section's header, or the default while none is written.</summary>
    public static T TryReadHeader<T>(this IReadonlyMemoryMappedSection section, Func<IBlittableContentReader, T> read)
    {
      using var lifetime = new LifetimeDefinition();
      var header = section.LoadHeader(lifetime.Lifetime);
      return header == null ? default : read(new PointerReader(header.DataPtr, header.Size));
    }

    public static T ReadHeader<T>(this IReadonlyMemoryMappedSection section, Func<IBlittableContentReader, T> read)
    {
      using var lifetime = new LifetimeDefinition();
      var header = section.LoadHeader(lifetime.Lifetime) ?? throw new InvalidOperationException("The section has no header");
      return read(new PointerReader(header.DataPtr, header.Size));
    }
  }

  /// <summary>The elements written in a section's data, read in order and then kept, by their index.</summary>
  public abstract class IndexableStreamingSection<T>
  {
    private readonly IReadonlyMemoryMappedSectionData myData;
    private readonly IReadonlyMemoryMappedView myView;
    private readonly List<T> myElements = new List<T>();
    private long myReadPosition;

    protected IndexableStreamingSection(Lifetime lifetime, IReadonlyMemoryMappedSection section)
    {
      myData = section.LoadSectionData(lifetime) ?? throw new InvalidOperationException("The section has no data");
      myView = myData.MapView(lifetime, 0, myData.Capacity);
    }

    protected abstract T ReadElement(IBlittableContentReader reader);

    public T this[int index]
    {
      get
      {
        if (index >= myElements.Count)
        {
          var reader = new PointerReader(myView.MappedPointer, myData.Length, myReadPosition);
          while (reader.Position < myData.Length) myElements.Add(ReadElement(reader));
          myReadPosition = reader.Position;
        }
        return myElements[index];
      }
    }
  }
}
