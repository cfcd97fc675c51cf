/*
 * Exposes an event name as a string together with a Detach operation that takes no arguments.
 */
using JetBrains.DataFlow;

namespace DPA.Plugin.Implementation {
  public interface IDetacher
  {
    string EventName { get; }

    void Detach();
  }
}
