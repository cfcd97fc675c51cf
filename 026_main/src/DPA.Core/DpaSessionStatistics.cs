/*
 * Forwards three kinds of session activity to the shared statistics service, each guarded by its
 * own flag.
 */
using DPA.Plugin.Interfaces;

namespace DPA.Plugin.Implementation
{
  /// <summary>
  /// Proving that a particular session reported some activity to DpaStatistics subsystem at most once.
  /// </summary>
  public class DpaSessionStatistics : IDpaSessionStatistics
  {
    private readonly IDpaStatistics myDpaStatistics;
    /// <summary>
    /// One flag per activity, and they are independent, so reporting an allocation does not
    /// suppress either suspicion report.
    /// </summary>
    private bool myIsAllocationAlreadyReported;
    private bool myIsSuspicionCreatedAlreadyReported;
    private bool myIsSuspicionPublishedAlreadyReported;

    public DpaSessionStatistics(IDpaStatistics dpaStatistics)
    {
      myDpaStatistics = dpaStatistics;
    }

    public void AllocationCollected()
    {
      if(myIsAllocationAlreadyReported)
        return;

      myDpaStatistics.TrackActivity("Allocation collected");
      // The flag is set only after TrackActivity returns, so if tracking throws, the next call
      // tries again.
      myIsAllocationAlreadyReported = true;
    }

    public void SuspicionCreated()
    {
      if(myIsSuspicionCreatedAlreadyReported)
        return;

      myDpaStatistics.TrackActivity("Suspicion created");
      myIsSuspicionCreatedAlreadyReported = true;
    }

    public void SuspicionPublished()
    {
      if(myIsSuspicionPublishedAlreadyReported)
        return;

      myDpaStatistics.TrackActivity("Suspicion published");
      myIsSuspicionPublishedAlreadyReported = true;
    }
  }



}
