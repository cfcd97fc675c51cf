/*
 * Places a small header holding ring-buffer read and write offsets and a block size inside a
 * memory-mapped section. One constructor creates the header in a writable section and the other
 * loads it from a read-only one. The creating constructor aligns the header to 8 bytes and stores
 * the shift in the first byte; the loading constructor reads that byte to find the same header.
 * Offsets are accessed through Volatile and Interlocked operations on the mapped memory rather
 * than through plain field access.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Common.MemoryMappedStorage;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace DPA.Plugin.Implementation.Etw.ChunkedRingBufferStreamingSection
{
  public class ChunkedRingBufferSectionHeader
  {
    /// <summary>
    /// Contains offsets, miss counters and block size. Data is aligned on
    /// 64 bit boundaries; the first byte of the header holds the offset to it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = HeaderData.Alignment)]
    internal struct HeaderData
    {
      public const byte Alignment = 8;
      public long VirtualReadOffset; // 8
      public long VirtualWriteOffset; // 8
      public long WritesMissCount; // 8
      public long ElementsMissCount; // 8
      public int BlockSize; // 4
    }

    private readonly unsafe HeaderData* myHeaderDataPtr;


    public unsafe ChunkedRingBufferSectionHeader(Lifetime lifetime, IMemoryMappedSection mmsSection, int blockSize)
    {
      // Eight extra bytes leave room for the shift byte plus the struct after it moves by up to 8
      // bytes.
      var header = mmsSection.CreateHeader(lifetime, sizeof(HeaderData) + HeaderData.Alignment);
      
      var unalignment = header.DataPtr.ToInt64() % HeaderData.Alignment;
      // add is 1 to 8, never 0, so the shift byte never overlaps the struct; e.g. a data pointer
      // with remainder 3 gives add 5, and an already aligned pointer gives add 8.
      byte add = (byte) (HeaderData.Alignment - unalignment);
      
      *(byte*) header.DataPtr.ToPointer() = add;

      myHeaderDataPtr = (HeaderData*) (header.DataPtr + add).ToPointer();
      myHeaderDataPtr->BlockSize = blockSize;
    }
    

    [UsedImplicitly]
    public unsafe ChunkedRingBufferSectionHeader(Lifetime lifetime, IReadonlyMemoryMappedSection mmsSection)
    {
      var header = mmsSection.LoadHeader(lifetime);

      if (header == null)
        throw new ApplicationException("Inconsistent streaming storage");

      // The stored shift is reused rather than recomputed from this mapping's address.
      byte add = *(byte*) header.DataPtr.ToPointer();
      
      myHeaderDataPtr = (HeaderData*) (header.DataPtr + add).ToPointer();
    }

    public unsafe void IncrementVirtualReadOffset(long count)
    {
      // This is a volatile read followed by a separate volatile write of the sum, not one atomic
      // update.
      Volatile.Write(ref myHeaderDataPtr->VirtualReadOffset, VirtualReadOffset + count);
    }

    public unsafe void IncrementVirtualWriteOffset()
    {
      Interlocked.Increment(ref myHeaderDataPtr->VirtualWriteOffset);
    }

    public unsafe long VirtualReadOffset => Volatile.Read(ref myHeaderDataPtr->VirtualReadOffset);

    public unsafe long VirtualWriteOffset => Volatile.Read(ref myHeaderDataPtr->VirtualWriteOffset);

    public unsafe int BlockSize => Volatile.Read(ref myHeaderDataPtr->BlockSize);
  }
}
