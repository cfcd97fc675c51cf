/*
 * Section kinds in the chunked ring buffer stream, with fixed int values for the index section and
 * the data section.
 */
namespace DPA.Plugin.Implementation.Etw.ChunkedRingBufferStreamingSection {
  public enum ChunkedRingBufferSectionType : int
  {
    Index = 1,
    Data = 2
  }
}
