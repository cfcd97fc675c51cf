/*
 * Exception whose message is the name of its Cause value, so the cause can be parsed back from the
 * message text alone with TryGetCause.
 */
using System;

namespace DPA.Plugin.Implementation
{
  public class SessionStartException : Exception
  {
    public enum Cause
    {
      EtwCollectorNotStarted,
      NotSupported
    }

    public SessionStartException(Cause cause)
      : base(cause.ToString())
    {
    }

    public static bool TryGetCause(string message, out Cause cause)
    {
      return Enum.TryParse(message, out cause);
    }

    public Cause GetCause()
    {
      if (!TryGetCause(Message, out Cause cause))
        throw new Exception();

      return cause;
    }
  }
}
