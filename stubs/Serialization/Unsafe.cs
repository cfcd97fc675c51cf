// Stand-in for JetBrains.Serialization's UnsafeWriter/UnsafeReader: binary values written to and read from bytes.
using System.IO;
using System.Text;

namespace JetBrains.Serialization
{
  public sealed class UnsafeWriter
  {
    private readonly MemoryStream myStream = new MemoryStream();
    private readonly BinaryWriter myWriter;

    public UnsafeWriter() { myWriter = new BinaryWriter(myStream); }

    public void Write(bool value) => myWriter.Write(value);
    public void Write(int value) => myWriter.Write(value);
    public void Write(long value) => myWriter.Write(value);

    /// <summary>Length (-1 for null), then UTF-8 bytes.</summary>
    public void Write(string value)
    {
      if (value == null)
      {
        Write(-1);
        return;
      }
      Write(Encoding.UTF8.GetBytes(value));
    }

    /// <summary>Length, then the bytes.</summary>
    public void Write(byte[] value)
    {
      Write(value.Length);
      myWriter.Write(value);
    }

    public byte[] ToArray() => myStream.ToArray();
  }

  public sealed class UnsafeReader
  {
    private readonly BinaryReader myReader;

    public UnsafeReader(byte[] data) { myReader = new BinaryReader(new MemoryStream(data)); }

    public bool ReadBool() => myReader.ReadBoolean();
    public int ReadInt() => myReader.ReadInt32();
    public long ReadLong() => myReader.ReadInt64();

    public string ReadString()
    {
      var length = ReadInt();
      return length < 0 ? null : Encoding.UTF8.GetString(myReader.ReadBytes(length));
    }

    public byte[] ReadByteArray() => myReader.ReadBytes(ReadInt());
  }
}
