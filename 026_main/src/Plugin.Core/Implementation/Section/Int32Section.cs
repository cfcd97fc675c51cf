/*
 * Decodes each element of an indexable streaming section as one 32-bit integer read from the
 * element's reader, leaving storage and indexing to the base class.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Common.MemoryMappedStorage;
using JetBrains.Common.Util.MemoryMappedStorage;
using JetBrains.Lifetimes;

namespace DPA.Plugin.Implementation.Etw.ChunkedRingBufferStreamingSection
{
  public class Int32Section:IndexableStreamingSection<Int32>
  {
    public Int32Section(Lifetime lifetime, [NotNull] IReadonlyMemoryMappedSection section) : base(lifetime, section)
    {
      
    }

    protected override int ReadElement(IBlittableContentReader reader)
    {
      return reader.ReadInt32();
    }
  }
}
