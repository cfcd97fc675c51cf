/*
 * Exposes the text of an IBuffer as a forward-only, read-only byte stream in a given encoding,
 * with the encoding's preamble emitted first. Each Read call fills the caller's array in three
 * stages: preamble bytes still owed, then bytes left over from the previous encoded chunk, then a
 * freshly encoded chunk of at most count characters. One character can encode to several bytes, so
 * bytes that don't fit are kept for the next call. Because of that carry-over, seeking, length,
 * setting the position and writing all throw NotSupportedException.
 */
using System;
using System.IO;
using System.Text;
using JetBrains.Text;

namespace JetBrains.Common.Ide.Core.DocumentsMarkup
{
  /// <summary>
  /// A stream which encodes data from Buffer before reading
  /// </summary>
  internal class EncodedBufferStream : Stream
  {
    private readonly IBuffer myBuffer;
    private readonly Encoding myEncoding;

    /// <summary>
    /// Bytes handed out so far, preamble included; reported as Position.
    /// </summary>
    private long myPosition;

    /// <summary>
    /// Index of the next character of myBuffer still to be encoded.
    /// </summary>
    private int myBufferPosition;
    
    private char[] myTextBuffer;
    private byte[] myEncodedBuffer;

    /// <summary>
    /// Number of bytes at the tail of myEncodedBuffer that an earlier Read could not fit into its
    /// caller's array.
    /// </summary>
    private int myUnreadEncodedBytes;

    public EncodedBufferStream(IBuffer buffer, Encoding encoding)
    {
      myBuffer = buffer;
      myEncoding = encoding;
    }

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
      throw new NotSupportedException();
    }

    public override void SetLength(long value)
    {
      throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
      if (buffer == null)
        throw new ArgumentNullException("buffer");
      if (offset < 0)
        throw new ArgumentOutOfRangeException("offset");
      if (count < 0 || ((int)buffer.Length - offset < count))
        throw new ArgumentOutOfRangeException("count");

      var encodingPreamble = myEncoding.GetPreamble();
      int readTotalCount = 0;
      // A position below the preamble length means some preamble bytes are still owed; e.g. a
      // 3-byte preamble and count 2 returns 2 bytes, and the next call returns the third.
      if (myPosition < encodingPreamble.Length)
      {
        var readCount = Math.Min(count, encodingPreamble.Length - (int) myPosition);

        Array.Copy(encodingPreamble, myPosition, buffer, offset, readCount);
        readTotalCount += readCount;
        myPosition += readCount;
        offset += readCount;
        count -= readCount;
      }
      if (count == 0)
        return readTotalCount;

      // Leftover bytes are always the tail of the last encoded chunk, so they start at Length
      // minus myUnreadEncodedBytes.
      if (myUnreadEncodedBytes > 0)
      {
        var readCount = Math.Min(count, myUnreadEncodedBytes);
        Array.Copy(myEncodedBuffer, myEncodedBuffer.Length - myUnreadEncodedBytes, buffer, offset, readCount);
        
        readTotalCount += readCount;
        myPosition += readCount;
        myUnreadEncodedBytes -= readCount;
        count -= readCount;
        offset += readCount;
      }

      if (count == 0)
        return readTotalCount;

      // load next portion of data and fill it to the buffer
      var bufferReadCount = Math.Min(count, myBuffer.Length - myBufferPosition);
      // At most count characters are read; the char array is reused and replaced only when count
      // exceeds its length.
      if (myTextBuffer == null || myTextBuffer.Length < count)
      {
        myTextBuffer = new char[count];
      }
      
      myBuffer.CopyTo(myBufferPosition, myTextBuffer, 0, bufferReadCount);
      if (bufferReadCount > 1 && char.IsHighSurrogate(myTextBuffer[bufferReadCount - 1])) bufferReadCount--; // keep a surrogate pair in one portion
      // A held-back high surrogate is not counted, so the next call starts at it and encodes the
      // whole pair together.
      myBufferPosition += bufferReadCount;

      // Encoding chars will produce different number of bytes, so we need to save unread bytes and read them next time
      // We won't be able to seek to some position in stream because of this. 
      myEncodedBuffer = myEncoding.GetBytes(myTextBuffer, 0, bufferReadCount);
      // Only what fits is copied and the rest waits for the next call; e.g. count 4 with 6 encoded
      // bytes copies 4 and leaves 2 unread.
      var encodedReadCount = Math.Min(count, myEncodedBuffer.Length);
      Array.Copy(myEncodedBuffer, 0, buffer, offset, encodedReadCount);
      myUnreadEncodedBytes = myEncodedBuffer.Length - encodedReadCount;

      readTotalCount += encodedReadCount;
      myPosition += encodedReadCount;

      // Once the buffer is exhausted, bufferReadCount is 0, nothing is encoded, and a call with no
      // preamble or leftovers returns 0, which ends the stream.
      return readTotalCount;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
      throw new NotSupportedException();
    }

    public override bool CanRead
    {
      get { return true; }
    }

    public override bool CanSeek
    {
      get { return false; }
    }

    public override bool CanWrite
    {
      get { return false; }
    }

    public override long Length
    {
      get { throw new NotSupportedException(); }
    }

    public override long Position
    {
      get { return myPosition;}
      set { throw new NotSupportedException(); }
    }
  }
}
