/*
 * Holds a document checksum value together with the id of the algorithm that produced it.
 */
using System;

namespace DPA.Plugin.Implementation
{
  public class DocumentChecksumPair
  {
    public Guid AlgorithmId { get; }
    public byte[] Value { get; }

    public DocumentChecksumPair(Guid algorithmId, byte[] value)
    {
      AlgorithmId = algorithmId;
      Value = value;
    }
  }
}
