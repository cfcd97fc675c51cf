/*
 * Turns streamed compound allocation events into AllocationTick signals tagged with a resolved
 * call-stack node. Each event's stack goes through the ICallstackResolver. Events with no resolved
 * node are dropped without being counted, while resolved ones are counted in session statistics
 * and then fired. The streaming-finished signal is taken as-is from the data provider.
 */
using DPA.Plugin.Implementation.Inspector.Inspections;
using DPA.Plugin.Interfaces;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;

namespace DPA.Plugin.Implementation.Inspector
{
  public class EtwEventsProvider : IEtwEventsProvider
  {
    public ISignal<AllocationTick> OnAllocationTick { get; } = new Signal<AllocationTick>(nameof(OnAllocationTick));

    public EtwEventsProvider(
      Lifetime lifetime,
      [NotNull] IStreamingDataProvider streamingDataProvider,
      [NotNull] ICallstackResolver callstackResolver,
      [NotNull] IDpaSessionStatistics dpaSessionStatistics
    )
    {
      // The subscription lasts for the given lifetime, and resolution runs inside the handler for
      // each event.
      streamingDataProvider.OnCompoundAllocationTick.Advise(lifetime, f =>
      {
        var nodeEntry = callstackResolver.Resolve(f.CallStack, f.AllocationTick.AllocationAmount);

        if (nodeEntry.HasValue)
        {
          dpaSessionStatistics.AllocationCollected();
          OnAllocationTick.Fire(new AllocationTick
          {
            Tick = f.AllocationTick,
            BacktraceNodeEntry = nodeEntry.Value
          });
        }
      });
      StreamingFinished = streamingDataProvider.StreamingFinished;
    }

    public ISimpleSignal StreamingFinished { get; }
  }
}
