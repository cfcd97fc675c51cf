/*
 * Computes MD5, SHA-1 or SHA-256 checksums of a document's text as encoded bytes. The document
 * overload wraps the buffer from GetDocumentBufferForChecksumCalculation in an EncodedBufferStream
 * using the document's encoding, so the hash covers the preamble followed by the encoded text. The
 * stream overload rewinds the stream when it can seek and picks the hash by algorithm id.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using JetBrains.Common.Ide.Core.DocumentsMarkup;
using JetBrains.DocumentModel;
using JetBrains.Metadata.Debug;
using JetBrains.ProjectModel;
using JetBrains.Text;

namespace JetBrains.Common.Ide.Core.SolutionComponents.DocumentsMarkup
{
  [SolutionComponent]
  public class DocumentChecksumsCalculator : IDocumentChecksumsCalculator
  {
    public byte[] Checksum(IDocument document, Guid algorithmId)
    {
      // A document without an encoding falls back to Encoding.Default, whose preamble and byte
      // form then decide the checksum.
      var documentStream = new EncodedBufferStream(GetDocumentBufferForChecksumCalculation(document), document.Encoding ?? Encoding.Default);
      return Checksum(documentStream, algorithmId);
    }

    public byte[] Checksum(Stream encodedDocumentStream, Guid algorithmId)
    {
      // SeekBegin while the stream might be read before from the 0 position
      if (encodedDocumentStream.CanSeek) encodedDocumentStream.Seek(0, SeekOrigin.Begin);

      if (algorithmId == HashAlgorithms.Md5) return MD5(encodedDocumentStream);
      if (algorithmId == HashAlgorithms.Sha1) return SHA1(encodedDocumentStream);
      if (algorithmId == HashAlgorithms.Sha256) return SHA256(encodedDocumentStream);
      // Any id other than the three above throws.
      throw new ApplicationException(string.Format("Unknown document checksum algorithm Id: {0}", algorithmId));
    }

    /// <summary>
    /// Each hash reads the stream to its end and disposes its provider afterwards.
    /// </summary>
    private static byte[] MD5(Stream documentStream)
    {
      // ReSharper disable once BCS0003
      using (var hash = new MD5CryptoServiceProvider())
        return hash.ComputeHash(documentStream);
    }

    private static byte[] SHA1(Stream documentStream)
    {
      using (var hash = new SHA1CryptoServiceProvider())
        return hash.ComputeHash(documentStream);
    }
    
    private static byte[] SHA256(Stream documentStream)
    {
      using (var hash = new SHA256CryptoServiceProvider())
        return hash.ComputeHash(documentStream);
    }

    /// <summary>
    /// Subclasses can override this to hash a buffer other than the document's own text.
    /// </summary>
    protected virtual IBuffer GetDocumentBufferForChecksumCalculation(IDocument document)
    {
      return document.Buffer;
    }
  }
}
