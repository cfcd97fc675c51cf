/*
 * Allocation inspection that keeps only ticks whose AllocationKind equals LohAllocationKind and
 * reports them as Loh issues, relying on AllocationInspection for grouping by type and call stack
 * and for firing suspicions once streaming ends.
 */
using JetBrains.Annotations;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Lifetimes;

namespace DPA.Plugin.Implementation.Inspector.Inspections
{
  [UsedImplicitly]
  public class LohInspection : AllocationInspection
  {
    public LohInspection(Lifetime lifetime, 
     [NotNull] IEtwEventsProvider etwEventsProvider,
     [NotNull] IAsyncDataControllerGroup asyncDataControllerGroup,
      SessionId sessionId,
      [NotNull] CallstackForest callstackForest) : 
      base(lifetime, etwEventsProvider, asyncDataControllerGroup, sessionId, callstackForest)
    {
    }

    protected override bool IsMatched(AllocationTick allocationTick)
    {
      return allocationTick.Tick.AllocationKind == EtwStreamingDal.AllocationTick.LohAllocationKind;
    }

    protected override IssueType Type => IssueType.Loh;
  }
}
