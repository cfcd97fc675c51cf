/*
 * Reads the documents of an unmanaged symbol method through its ISymEncUnmanagedMethod interface,
 * and the cast throws if the object lacks it. The document count is read first, then the documents
 * are requested into an array of that size. The request is retried when fewer documents are
 * returned than the count.
 */
using System;
using System.Diagnostics;
using Debugger.Common.Utils;
using JetBrains.Annotations;
using Microsoft.DiaSymReader;

namespace Debugger.Common.Utils
{
  public static class SymUnmanagedSymbolsUtils
  {
    public static ISymUnmanagedDocument[] GetDocumentsForMethodWithRetrying(
      [NotNull] this ISymUnmanagedMethod method,
      int          retryingCount)
    {
      var encMethod = (ISymEncUnmanagedMethod)method;

      var count = method.GetDocumentsCount();
      var documents = new ISymUnmanagedDocument[count];
      InteropUtilities.ThrowExceptionForHR(encMethod.GetDocumentsForMethod(count, out var actual, documents));
      // A shortfall retries with the same count and array up to retryingCount times, and 0 means
      // no retry. The error message reports the first read's count.
      if (actual == count)
        return documents;

      for (int i = 0; i < retryingCount; i++)
      {
        InteropUtilities.ThrowExceptionForHR(encMethod.GetDocumentsForMethod(count, out var actual2, documents));
        if (actual2 == count)
          return documents;
      }

      throw new InvalidOperationException($"Read only {actual} of {count} items. {nameof(retryingCount)}={retryingCount}");
    }

    public static int GetDocumentsCount([NotNull] this ISymUnmanagedMethod method)
    {
      var encMethod = (ISymEncUnmanagedMethod)method;
      InteropUtilities.ThrowExceptionForHR(encMethod.GetDocumentsForMethodCount(out var actual));
      return actual;
    }
  }
}
