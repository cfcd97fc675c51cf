/*
 * Three parameterless callbacks that track allocations collected and suspicions created and
 * published during a session.
 */
using DPA.Plugin.Model.Id;

namespace DPA.Plugin.Interfaces {
  public interface IDpaSessionStatistics
  {
    void AllocationCollected();
    void SuspicionCreated();
    void SuspicionPublished();
  }
}
