/*
 * Treats a checksum algorithm id as forbidden only when it is MD5 and the runtime allows only FIPS
 * algorithms; every other case passes.
 */
namespace JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders
{
  using System;
  using System.Security.Cryptography;
  using JetBrains.Metadata.Debug;

  internal static class ChecksumAlgorithmsHelper
  {
    public static bool IsForbiddenAlgorithm(Guid algorithmId)
    {
      return CryptoConfig.AllowOnlyFipsAlgorithms && algorithmId == HashAlgorithms.Md5;
    }
  }
}
