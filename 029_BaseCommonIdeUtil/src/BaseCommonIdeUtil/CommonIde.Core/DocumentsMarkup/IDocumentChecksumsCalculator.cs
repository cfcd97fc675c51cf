/*
 * Declares a per-document checksum cache keyed by hash algorithm id, and a calculator that hashes
 * a document or an already encoded stream.
 */
using System;
using System.IO;
using JetBrains.DocumentModel;

namespace JetBrains.Common.Ide.Core.DocumentsMarkup
{
  public interface IDocumentChecksumsCache
  {
    byte[] GetOrCalculateChecksum(IDocument document, Guid algorithmId);
  }

  public interface IDocumentChecksumsCalculator
  {
    byte[] Checksum(IDocument document, Guid algorithmId);

    byte[] Checksum(Stream encodedDocumentStream, Guid algorithmId);
  }
}
