// Stand-in for JetBrains.Serialization.UnsafeWriter: writes values as their raw bytes into a growing buffer.
using System;
using System.IO;

namespace JetBrains.Serialization
{
  public sealed unsafe class UnsafeWriter
  {
    private readonly MemoryStream myStream = new MemoryStream();

    public void Write(byte* data, int count)
    {
      var bytes = new byte[count];
      fixed (byte* target = bytes) Buffer.MemoryCopy(data, target, count, count);
      myStream.Write(bytes, 0, count);
    }

    public void Write(bool value) => myStream.WriteByte(value ? (byte) 1 : (byte) 0);
    public void Write(int value) => Write((byte*) &value, sizeof(int));
    public void Write(uint value) => Write((byte*) &value, sizeof(uint));
    public void Write(long value) => Write((byte*) &value, sizeof(long));
    public void Write(Guid value) => Write((byte*) &value, sizeof(Guid));

    /// <summary>The length (-1 for null), then the UTF-16 characters.</summary>
    public void Write(string value)
    {
      Write(value?.Length ?? -1);
      fixed (char* chars = value) Write((byte*) chars, (value?.Length ?? 0) * sizeof(char));
    }

    /// <summary>The length (-1 for null), then the bytes.</summary>
    public void Write(byte[] value)
    {
      Write(value?.Length ?? -1);
      if (value != null) myStream.Write(value, 0, value.Length);
    }

    public byte[] ToArray() => myStream.ToArray();
  }
}
