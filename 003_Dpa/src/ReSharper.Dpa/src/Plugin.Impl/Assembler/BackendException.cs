/*
 * An exception for a backend error. The short text becomes Message, while the full text is
 * attached as exception data and appended to the ToString output.
 */
using System;
using JetBrains.Common.Util.Exceptions;
using JetBrains.Util;

namespace JetBrains.DPA.Ide.Core
{
  public class BackendException : Exception
  {
    private readonly string myFullText;

    public BackendException(ExceptionText exceptionText)
      : base(exceptionText.Message)
    {
      myFullText = exceptionText.FullText;
      this.AddSimpleData("BackendExceptionData", myFullText);
    }

    public override string ToString() =>
      base.ToString() + "\n" + myFullText;
  }
}
