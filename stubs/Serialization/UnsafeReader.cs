// Stand-in for JetBrains.Serialization.UnsafeReader: reads back, from raw memory, what UnsafeWriter wrote.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace JetBrains.Serialization
{
  public sealed unsafe class UnsafeReader
  {
    private readonly byte* myData;
    private readonly int myLength;
    private int myPosition;
    private GCHandle myPinned;

    public UnsafeReader(byte* data, int length)
    {
      myData = data;
      myLength = length;
    }

    /// <summary>Reads the bytes, kept pinned while the reader lives.</summary>
    public UnsafeReader(byte[] data)
    {
      myPinned = GCHandle.Alloc(data, GCHandleType.Pinned);
      myData = (byte*) myPinned.AddrOfPinnedObject();
      myLength = data.Length;
    }

    ~UnsafeReader()
    {
      if (myPinned.IsAllocated) myPinned.Free();
    }

    /// <summary>Points at the next <paramref name="count"/> bytes and moves past them.</summary>
    public byte* ReadRaw(int count)
    {
      if (count < 0 || myPosition + count > myLength) throw new EndOfStreamException($"{count} bytes asked at {myPosition} of {myLength}");
      var result = myData + myPosition;
      myPosition += count;
      return result;
    }

    public bool ReadBool() => *ReadRaw(1) != 0;
    public int ReadInt() => *(int*) ReadRaw(sizeof(int));
    public uint ReadUInt() => *(uint*) ReadRaw(sizeof(uint));
    public long ReadLong() => *(long*) ReadRaw(sizeof(long));
    public Guid ReadGuid() => *(Guid*) ReadRaw(sizeof(Guid));

    public string ReadString()
    {
      var length = ReadInt();
      return length < 0 ? null : new string((char*) ReadRaw(length * sizeof(char)), 0, length);
    }

    public byte[] ReadByteArray()
    {
      var length = ReadInt();
      if (length < 0) return null;
      var result = new byte[length];
      fixed (byte* target = result) Buffer.MemoryCopy(ReadRaw(length), target, length, length);
      return result;
    }
  }
}
