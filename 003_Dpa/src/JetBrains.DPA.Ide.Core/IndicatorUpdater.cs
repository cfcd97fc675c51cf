/*
 * Keeps the status bar indicator in sync by combining the throttled issue count, the processing
 * state and the ETW host's running flag. A change in any of the three sends the latest values of
 * all of them to DpaHost.UpdateIndicator.
 */
using DPA.Plugin.DpaCollector.Etw;
using DPA.Plugin.Interfaces;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Lifetimes;
using JetBrains.Rider.Model;
using JetBrains.Util;

namespace JetBrains.DPA.Ide.Core.IdeEvents
{
  public class IndicatorUpdater
  {
    public IndicatorUpdater(Lifetime lifetime, IndicatorIssuesCount indicatorIssuesCount, IDataProvider<ProcessingState> processingState, DpaHost dpaHost, IDpaEtwCollectorStatus etwCollectorStatus)
    {
      // Combine nests the values as pairs of a pair and a bool, which Subscribe unpacks into the
      // three lambda parameters.
      indicatorIssuesCount.Count.Combine(processingState, etwCollectorStatus.HostIsRunning, (c, s, e) => Pair.Of(Pair.Of(c, s), e)).Subscribe(lifetime,
        (int issuesCount, ProcessingState state, bool etwHostIsRunning) =>
        {
          dpaHost.UpdateIndicator(etwHostIsRunning, state, issuesCount, 0.5);
        });
    }
  }
}
