/*
 * Offers a signal carrying allocation ticks and a parameterless signal for the end of streaming.
 */
using DPA.Plugin.EtwStreamingDal;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace DPA.Plugin.Implementation.Inspector.Inspections {
  public interface IEtwEventsProvider
  {
    ISignal<AllocationTick> OnAllocationTick { get; }
    ISimpleSignal StreamingFinished { get; }
  }
}
