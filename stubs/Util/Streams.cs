// Stand-in for JetBrains.Extension's stream helpers: what is left to read in a stream.
using System.IO;

namespace JetBrains.Extension
{
  public static class StreamEx
  {
    public static byte[] ReadAllBytes(this Stream stream)
    {
      using (var copy = new MemoryStream())
      {
        stream.CopyTo(copy);
        return copy.ToArray();
      }
    }
  }
}
