/*
 * Sequential binary reader over a stream section. HasDataToRead tells whether input remains, and
 * the typed reads cover booleans, bytes, integers of several widths, GUIDs and UTF-16 strings.
 */
using System;

namespace DPA.Plugin.Implementation.Etw.ChunkedRingBufferStreamingSection {
  public interface IStreamSection {
    bool HasDataToRead { get; }
    bool ReadBoolean();
    byte ReadByte();
    byte[] ReadBytes(int count);
    void Read(byte[] buffer, int offset, int count);
    string ReadUtf16String();
    short ReadInt16();
    ushort ReadUInt16();
    int ReadInt32();
    uint ReadUInt32();
    long ReadInt64();
    ulong ReadUInt64();
    Guid ReadGuid();
  }
}
