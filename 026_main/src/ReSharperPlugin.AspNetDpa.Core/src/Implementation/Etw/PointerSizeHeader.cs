/*
 * Reads the storage section header as a single byte, for callers that need the pointer size.
 */
using JetBrains.Annotations;
using JetBrains.Common.MemoryMappedStorage;
using JetBrains.Common.Util.MemoryMappedStorage;

namespace DPA.Plugin.Implementation.Events
{
  public static class PointerSizeHeader
  {
    public static byte ReadPointerSizeHeader(
      [NotNull] this IReadonlyMemoryMappedSection section)
    {
      return section.ReadHeader(reader => reader.ReadByte());
    }
  }
}
