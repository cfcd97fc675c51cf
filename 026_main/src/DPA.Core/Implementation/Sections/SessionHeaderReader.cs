/*
 * Reads a session header as a 32-bit version followed by one byte whose nonzero value marks the
 * session finished; the reads must follow the stored layout order.
 */
using DPA.Plugin.EtwStreamingDal;
using JetBrains.Common.Util.MemoryMappedStorage;

namespace DPA.Plugin.Implementation.Etw.Sections
{
  public class SessionHeaderReader
  {
    public static SessionHeader Read(IBlittableContentReader reader)
    {
      uint version = reader.ReadUInt32();
      bool isFinished = reader.ReadByte()!=0;
      return new SessionHeader((int)version, isFinished);
    }
  }
}
