/*
 * Describes a source document by its url and a checksum tagged with the Guid of the algorithm that
 * made it.
 */
using DPA.Plugin.Model.Id;
using JetBrains.Annotations;
using System;

namespace DPA.Plugin.Model {
  public class Document {
    public DocumentId Id { get; }
    public string Url { get; }
    public Guid ChecksumAlgorithmId { get; }
    [CanBeNull]
    public byte[] Checksum { get; }

    public Document(DocumentId id, string url, Guid checksumAlgorithmId, [CanBeNull] byte[] checksum) {
      Id = id;
      Url = url;
      ChecksumAlgorithmId = checksumAlgorithmId;
      Checksum = checksum;
    }

    /// <summary>
    /// Used before the document has an id; the result carries DocumentId.Empty.
    /// </summary>
    public Document(string url, Guid checksumAlgorithmId, [CanBeNull] byte[] checksum)
      : this(DocumentId.Empty, url, checksumAlgorithmId, checksum) { }

  }
}
