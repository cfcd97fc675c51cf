/*
 * Compares two streams byte for byte from their start, reading both in equal-sized chunks and
 * comparing 32-bit words instead of single bytes.
 */
using System;
using System.IO;

namespace JetBrains.Launcher.Msil.BorrowFromShell
{
  internal static class StreamEx
  {
    public static unsafe bool StreamEquals(Stream x, Stream y, uint cdwChunkSize = 0x4000)
    {
      if (x == null)
        throw new ArgumentNullException("x");
      if (y == null)
        throw new ArgumentNullException("y");
      // Both streams must be at position 0; streams of different length return false without
      // reading.
      if (x.Position != 0)
        throw new ArgumentOutOfRangeException("x", x, "The stream is not positioned at the beginning.");
      if (y.Position != 0)
        throw new ArgumentOutOfRangeException("y", y, "The stream is not positioned at the beginning.");
      if (x.Length != y.Length)
        return false;
      var bfrX = new byte[cdwChunkSize << 2];
      var bfrY = new byte[cdwChunkSize << 2];
      for (;;)
      {
        var cbBytesXread = x.Read(bfrX, 0, bfrX.Length);
        var cbBytesYread = y.Read(bfrY, 0, bfrY.Length);
        if (cbBytesXread != cbBytesYread)
          return false;
        if (cbBytesXread == 0)
          return true;
        fixed (byte* pX = bfrX)
          fixed (byte* pY = bfrY)
          {
            uint* pXptr = (uint*)pX, pYptr = (uint*)pY;
            // The +1 rounds the word count up so trailing bytes that do not fill a whole word are
            // still compared, and the count is capped at the buffer size. For example, reading 10
            // bytes gives 3 words, and a full 65536-byte read gives 16385, capped to 16384.
            var cdw = ((uint)cbBytesXread >> 2) + 1;
            if (cdw > cdwChunkSize)
              cdw = cdwChunkSize; //< min
            while (cdw-- > 0)
            {
              if (*pXptr++ != *pYptr++)
                return false;
            }
          }
      }
    }
  }
}
