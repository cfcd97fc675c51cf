/*
 * Reads a byte stream sequentially from a memory-mapped section laid out as a chunked ring buffer:
 * an Int32 index section links blocks, a data section holds fixed-size blocks, and a header holds
 * the block size and virtual read and write offsets. One view at most a block long is mapped at a
 * time, with a read offset inside it. Every read copies from the view and then calls
 * MoveVirtualReadOffset, which advances both the local offset and the header's virtual read
 * offset. When the view is used up, MoveView maps the next view, following the index to the next
 * block at a block boundary. Typed reads use a direct read when the value fits in the current
 * view, and otherwise assemble it byte by byte across views.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Common.MemoryMappedStorage;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace DPA.Plugin.Implementation.Etw.ChunkedRingBufferStreamingSection
{
  public sealed class StreamChunkedRingBufferSection : IStreamSection
  {
    [NotNull] private readonly IReadonlyMemoryMappedSectionData mySectionData;
    
    /// <summary>
    /// Each new view's lifetime comes from SequentialLifetimes.Next, which ends the previous view's
    /// lifetime.
    /// </summary>
    [NotNull] private IReadonlyMemoryMappedView myCurrentView;
    [NotNull] private readonly SequentialLifetimes myCurrentViewLifetime;
    /// <summary>
    /// Read position and end bound in bytes, relative to the start of myCurrentView.
    /// </summary>
    private long myCurrentViewReadOffset;
    private long myCurrentViewEndOffset;
    private readonly int myBlockSize;

    private readonly ChunkedRingBufferSectionHeader myChunkedRingBufferSectionHeader;

    private readonly Int32Section myIndexSection;
    /// <summary>
    /// Physical block being read; the next one is looked up as myIndexSection[myReadBlock].
    /// </summary>
    private int myReadBlock;

    public StreamChunkedRingBufferSection(Lifetime lifetime, [NotNull] IMemoryMappedSection section)
    {
      if (section == null) throw new ArgumentNullException(nameof(section));

      GetInnerSections(lifetime, section, out myIndexSection, out mySectionData);
      myChunkedRingBufferSectionHeader = new ChunkedRingBufferSectionHeader(lifetime, section);
      myBlockSize = myChunkedRingBufferSectionHeader.BlockSize;
      myCurrentViewLifetime = new SequentialLifetimes(lifetime);

      myReadBlock = 0;

      // Reading starts at the beginning of physical block 0.
      myCurrentView = mySectionData.MapView(myCurrentViewLifetime.Next(), 0, myBlockSize);
      myCurrentViewReadOffset = 0;
      myCurrentViewEndOffset = Math.Min(myCurrentView.Size, myBlockSize);
    }

    void GetInnerSections(Lifetime lifetime, IMemoryMappedSection section, out Int32Section indexSection, out IReadonlyMemoryMappedSectionData sectionData)
    {
      indexSection = null;
      sectionData = null;

      // The enumeration uses a short-lived lifetime, while the created sections are bound to the
      // outer lifetime so they outlive it.
      using var defNoListen =  new LifetimeDefinition();
      var innerEnumerator = section.LoadSections(defNoListen.Lifetime);
      while (innerEnumerator.MoveNext())
      {
        // Other section types are ignored; a missing index or data section leaves its out value
        // null.
        var sectionType = (ChunkedRingBufferSectionType) innerEnumerator.Current.Type;
        switch (sectionType)
        {
          case ChunkedRingBufferSectionType.Index:
            indexSection = new Int32Section(
              lifetime, innerEnumerator.Current.CreateSection(lifetime));
            break;

          case ChunkedRingBufferSectionType.Data:
            var data = innerEnumerator.Current.CreateSection(lifetime).LoadSectionData(lifetime);
            if (data == null)
            {
              throw new ApplicationException();
            }

            sectionData = data;

            break;
        }
      }
    }

    /// <summary>
    /// Compares live header values, so data written after construction becomes readable.
    /// </summary>
    public bool HasDataToRead => VirtualReadOffset < VirtualWritePosition;

    long VirtualReadOffset => myChunkedRingBufferSectionHeader.VirtualReadOffset;

    long VirtualWritePosition => myChunkedRingBufferSectionHeader.VirtualWriteOffset;

    public bool ReadBoolean()
    {
      return Convert.ToBoolean(ReadByte());
    }

    public byte ReadByte()
    {
      CheckDataReady(sizeof(byte));
      
      unsafe
      {
        var result = System.Runtime.InteropServices.Marshal.ReadByte(CurrentViewReadPtr);
        MoveVirtualReadOffset(sizeof(byte));
        return result;
      }
    }

    public byte[] ReadBytes(int count)
    {
      if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
      if (count == 0)
        return EmptyArray<byte>.Instance;

      var bytes = new byte[count];
      Read(bytes, 0, count);
      return bytes;
    }

    public void Read(byte[] buffer, int offset, int count)
    {
      // Example: buffer length 10, offset 4, count 8 gives 12 > 10, so it throws.
      if (buffer.Length < offset + count) throw new ArgumentOutOfRangeException(nameof(buffer));
      
      CheckDataReady(count);

      var currentOffset = offset;
      
      var remainsToCopy = count;

      while (remainsToCopy > 0)
      {
        // Example: with 100 bytes left in the view and count 150, the first pass copies 100,
        // MoveVirtualReadOffset maps the next view, and the second pass copies 50.
        var copySize = (int)Math.Min(CurrentViewCanReadBytes, remainsToCopy);
        
        System.Runtime.InteropServices.Marshal.Copy(CurrentViewReadPtr, buffer, currentOffset, copySize);
        MoveVirtualReadOffset(copySize);

        currentOffset += copySize;
        remainsToCopy -= copySize;
      }
    }

    unsafe void ReadToPtr(byte* destPtr, int count)
    {
      var remainsToCopy = count;

      while (remainsToCopy > 0)
      {
        var copySize = (int) Math.Min(CurrentViewCanReadBytes, remainsToCopy);
        
        // Copies byte by byte from the current view; used when a value straddles a view boundary.
        var copySrcPtr = (byte*) (IntPtr) CurrentViewReadPtr;
        for (var i = 0; i < copySize; i++)
        {
          *(destPtr++) = *(copySrcPtr + i);
        }
        
        MoveVirtualReadOffset(copySize);

        remainsToCopy -= copySize;
      }
    }

    public string ReadUtf16String(ref byte[] bytesCache, ref char[] charsCache)
    {
      // The prefix counts UTF-16 code units; 5 chars means 10 bytes.
      var charsCount = (int) ReadUInt32();
      var bytesCount = (int) charsCount * sizeof(char);
      if (bytesCache.Length < bytesCount)
      {
        bytesCache = new byte[bytesCount];
      }

      // Sized to bytesCount chars, which is twice what decoding needs, since bytesCount bytes
      // decode to bytesCount/2 chars.
      if (charsCache.Length < bytesCount)
      {
        charsCache = new char[bytesCount];
      }

      Read(bytesCache, 0, bytesCount);

      // Only the decoded chars go into the string; the caches may hold stale data beyond that.
      var onlyCharsCount = System.Text.Encoding.Unicode.GetChars(bytesCache, 0, bytesCount, charsCache, 0);
      return new string(charsCache, 0, onlyCharsCount);
    }

    public string ReadUtf16String()
    {
      var length = (int) ReadUInt32();
      var bytesCount = (int) length * sizeof(char);
      return System.Text.Encoding.Unicode.GetString(ReadBytes(bytesCount));
    }

    public short ReadInt16()
    {
      CheckDataReady(sizeof(short));
      unsafe
      {
        short result;
        
        // Direct read when the whole value is inside the current view; otherwise ReadToPtr fills
        // the local's bytes piece by piece.
        if (CurrentViewCanReadBytes >= sizeof(short))
        {
          result = System.Runtime.InteropServices.Marshal.ReadInt16(myCurrentView.MappedPointer, (int)myCurrentViewReadOffset);
          MoveVirtualReadOffset(sizeof(short));
          return result;
        }

        ReadToPtr((byte*)&result, sizeof(short));
        return result;
      }
    }

    public ushort ReadUInt16()
    {
      // Reinterprets the signed bits, so -1 becomes 65535.
      return (ushort) ReadInt16();
    }

    public int ReadInt32()
    {
      CheckDataReady(sizeof(int));
      
      unsafe
      {
        int result;
        
        if (CurrentViewCanReadBytes >= sizeof(int))
        {
          result = System.Runtime.InteropServices.Marshal.ReadInt32(myCurrentView.MappedPointer, (int)myCurrentViewReadOffset);
          MoveVirtualReadOffset(sizeof(int));
          return result;
        }

        ReadToPtr((byte*)&result, sizeof(int));
        return result;
      }
    }

    public uint ReadUInt32()
    {
      return (uint) ReadInt32();
    }

    public long ReadInt64()
    {
      CheckDataReady(sizeof(long));
      
      unsafe
      {
        long result;
        
        if (CurrentViewCanReadBytes >= sizeof(long))
        {
          result = System.Runtime.InteropServices.Marshal.ReadInt64(myCurrentView.MappedPointer, (int)myCurrentViewReadOffset);
          MoveVirtualReadOffset(sizeof(long));
          return result;
        }

        ReadToPtr((byte*)&result, sizeof(long));
        return result;
      }
    }

    public ulong ReadUInt64()
    {
      return (ulong) ReadInt64();
    }

    public unsafe Guid ReadGuid()
    {
      CheckDataReady(sizeof(Guid));
      
      unsafe
      {
        Guid result;
        
        if (CurrentViewCanReadBytes >= sizeof(Guid))
        {
          result = System.Runtime.InteropServices.Marshal.PtrToStructure<Guid>(CurrentViewReadPtr);
          MoveVirtualReadOffset(sizeof(Guid));
          return result;
        }

        ReadToPtr((byte*)&result, sizeof(Guid));
        return result;
      }
    }

    /// <summary>
    /// Bounded both by the view end and by unwritten data. Example: 40 bytes left in the view but
    /// the writer is only 10 ahead gives 10.
    /// </summary>
    long CurrentViewCanReadBytes => Math.Min(myCurrentViewEndOffset - myCurrentViewReadOffset, VirtualWritePosition - VirtualReadOffset);

    IntPtr CurrentViewReadPtr => IntPtr.Add(myCurrentView.MappedPointer, (int) myCurrentViewReadOffset);

    void CheckDataReady(int bytesCount)
    {
      // Throws only if the request exceeds both the current view and all unread data; a request
      // larger than the view alone is served across views.
      if (bytesCount > CurrentViewCanReadBytes && VirtualReadOffset + bytesCount > VirtualWritePosition)
        throw new ApplicationException("Storage is inconsistent");
    }

    void MoveView(long virtualReadOffset)
    {
      // Example: block size 4096 and virtual offset 8192 gives mod 0, so the index supplies the
      // next block; offset 8200 gives mod 8, so the same block is remapped from byte 8.
      var mod = virtualReadOffset % myBlockSize;
      if (mod == 0)
      {
        myReadBlock = myIndexSection[myReadBlock];
      }
      
      var viewOffset = myReadBlock * myBlockSize + mod;
      var viewSizeDelta = myBlockSize - mod;
      
      myCurrentView = mySectionData.MapView(myCurrentViewLifetime.Next(), viewOffset, myBlockSize);
      // The mapped view's Position can differ from viewOffset, so the local offset is their
      // difference.
      myCurrentViewReadOffset = viewOffset - myCurrentView.Position;
      // The end is capped at the block's end, so reads never run into the physically adjacent
      // block.
      myCurrentViewEndOffset = Math.Min(myCurrentView.Size, myCurrentViewReadOffset + viewSizeDelta);
    }

    void MoveVirtualReadOffset(long readBytesCount)
    {
      // 1. Increment local views
      myCurrentViewReadOffset += readBytesCount;

      // 2. If view border reached, move to next view
      if (myCurrentViewReadOffset == myCurrentViewEndOffset)
      {
        // Passes the new virtual offset because the header is only incremented below.
        MoveView(VirtualReadOffset + readBytesCount);
      }

      myChunkedRingBufferSectionHeader.IncrementVirtualReadOffset(readBytesCount);
    }
  }
}
