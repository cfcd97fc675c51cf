/*
 * Zip entry compression method codes: stored, deflated, WinZip AES.
 */
namespace ICSharpCode.SharpZipLib.Zip
{
  internal enum CompressionMethod
  {
    Stored = 0, Deflated = 8, WinZipAES = 99
  }
}
