/*
 * Turns an exception into a user message; aggregate exceptions are flattened and their
 * non-cancellation inner messages are joined with ". ", giving "A. B".
 */
using System;
using System.Linq;
using JetBrains.Util;

namespace JetBrains.velriRo.Interactive.Core
{
  public static class ErrorsProcessingHelper
  {
    public static string GetErrorMessageByException(Exception e)
    {
      var ex = e as AggregateException;
      if (ex != null)
        return StringUtil.Join(
          ex.Flatten().InnerExceptions
            .Where(ie => !(ie is OperationCanceledException))
            .Select(innerException => innerException.Message),
          ". ");

      return e.Message;
    }
  }
}
